using System.ComponentModel;
using System.Runtime.CompilerServices;
using Dramerel.App.Ivy.Setup.Installation;
using Dramerel.App.Ivy.Setup.Payload;

namespace Dramerel.App.Ivy.Setup;

/// <summary>
/// What the window shows: one state at a time, its text and the one action behind the main button.
/// It holds no WPF types; MainWindow.xaml binds to its properties.
/// </summary>
internal sealed class SetupViewModel : INotifyPropertyChanged
{
    private const string Close = "닫기";
    private const string Cancel = "취소";
    private string headline = string.Empty;
    private string body = string.Empty;
    private string status = string.Empty;
    private string details = string.Empty;
    private string primaryLabel = string.Empty;
    private string secondaryLabel = Close;
    private double progress;
    private bool working;
    private bool indeterminate;
    private SetupAction action;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Headline { get => headline; private set => Set(ref headline, value); }
    public string Body { get => body; private set => Set(ref body, value); }
    public string Status { get => status; private set => Set(ref status, value); }
    public string Details { get => details; private set => Set(ref details, value); }
    public string PrimaryLabel { get => primaryLabel; private set => Set(ref primaryLabel, value); }
    public string SecondaryLabel { get => secondaryLabel; private set => Set(ref secondaryLabel, value); }
    public double Progress { get => progress; private set => Set(ref progress, value); }
    public bool IsWorking { get => working; private set => Set(ref working, value); }
    public bool IsIndeterminate { get => indeterminate; private set => Set(ref indeterminate, value); }
    public bool HasPrimary => Action != SetupAction.None;

    public SetupAction Action
    {
        get => action;
        private set
        {
            if (Set(ref action, value))
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasPrimary)));
        }
    }

    // After an automatic update stops, the secondary button opens the installed Clevi again.
    public bool SecondaryOpensApp { get; private set; }

    internal void Initialize(PayloadManifest? manifest, string? logFilePath, bool automatic) =>
        Details = $"설치 파일 버전: {manifest?.Package.Identity.Version.ToString() ?? "(없음)"}\n" +
            $"로그 파일: {logFilePath ?? "(기록하지 못함)"}\n" +
            $"실행 방식: {(automatic ? "Clevi가 시작한 자동 업데이트" : "직접 실행")}";

    internal void ShowChecking() =>
        Show("설치 상태를 확인하는 중", "이 PC에 설치된 Clevi를 확인하고 있습니다.", SetupAction.None, working: true);

    internal void ShowInvalidPayload(SetupFailure failure) =>
        Show("설치 파일을 사용할 수 없습니다", WithCode(failure), SetupAction.None);

    internal void ShowMissingPayload() =>
        Show("설치할 Clevi가 없습니다", "이 TorraBex.exe에는 Clevi 설치 파일이 들어 있지 않습니다. 공식 배포처에서 TorraBex.exe를 다시 받아 실행하세요.", SetupAction.None);

    internal void ShowPlan(PayloadManifest manifest, InstallPlan plan, bool needsWebView2, string? notice)
    {
        var payload = manifest.Package.Identity.Version;
        var installed = plan.Installed?.Version;
        var (title, text, next) = plan.State switch
        {
            InstallState.NotInstalled => ("Clevi를 설치합니다", $"지금 Windows 사용자 계정에 Clevi {payload} 버전을 설치합니다.", SetupAction.Install),
            InstallState.UpdateAvailable => ("Clevi를 업데이트합니다", $"설치된 {installed} 버전을 {payload} 버전으로 업데이트합니다. 로그인 정보와 설정은 그대로 유지됩니다.", SetupAction.Install),
            InstallState.Current => ("Clevi가 설치되어 있습니다", $"이 PC에는 이미 Clevi {payload} 버전이 설치되어 있습니다.", SetupAction.Open),
            InstallState.NewerInstalled => ("더 새로운 Clevi가 설치되어 있습니다", $"설치된 {installed} 버전이 이 설치 파일의 {payload} 버전보다 새롭습니다. 이전 버전으로 바꾸지 않습니다.", SetupAction.Recheck),
            _ => ("게시자가 다른 Clevi가 설치되어 있습니다", $"게시자 {string.Join(", ", plan.Conflicts.Select(package => $"{package.Publisher} ({package.Version})"))}의 Clevi가 이 PC에 있어 설치하지 않습니다. 설정 > 앱 > 설치된 앱에서 확인한 뒤 다시 확인을 누르세요.", SetupAction.Recheck),
        };
        if (needsWebView2 && next is SetupAction.Install or SetupAction.Open)
            text += "\n먼저 Microsoft Edge WebView2 런타임을 설치합니다. 인터넷 연결이 필요합니다.";
        Show(title, notice is null ? text : notice + "\n" + text, next);
        if (plan.State == InstallState.UpdateAvailable)
            PrimaryLabel = "업데이트";
    }

    internal void ShowFailure(SetupFailure failure, SetupAction next) =>
        Show("진행하지 못했습니다", WithCode(failure), next);

    internal void ShowWorking(string title, string text, string state, bool isIndeterminate)
    {
        Show(title, text, SetupAction.None, Cancel, working: true);
        Status = state;
        IsIndeterminate = isIndeterminate;
    }

    internal void SetProgress(double percent) => Progress = percent;

    internal void ShowCancelling() =>
        Show("취소하는 중", "진행 중인 단계를 멈추고 있습니다. 잠시만 기다려 주세요.", SetupAction.None, Cancel, working: true);

    internal void ShowFinalizing(bool updating) =>
        Show(updating ? "업데이트를 마무리하는 중" : "설치를 마무리하는 중", "잠시만 기다려 주세요.", SetupAction.None, Cancel, working: true);

    internal void ShowFinished(bool updating, PackageVersion version) =>
        Show(updating ? "업데이트를 마쳤습니다" : "설치를 마쳤습니다", $"설치된 버전: {version}\n이제 Clevi를 열 수 있습니다.", SetupAction.Open);

    internal void ShowAutomaticFailure(SetupFailure failure) =>
        Show("Clevi를 업데이트하지 못했습니다", WithCode(failure), SetupAction.Retry, "Clevi 열기", opensApp: true);

    internal void ShowAutomaticCancelled() =>
        Show("업데이트를 취소했습니다", "설치된 Clevi는 그대로입니다. 다시 시도하거나 지금의 Clevi를 열 수 있습니다.", SetupAction.Retry, "Clevi 열기", opensApp: true);

    private static string WithCode(SetupFailure failure) => failure.UserMessage + "\n오류 코드: " + failure.Code;

    private void Show(string title, string text, SetupAction next, string secondary = Close, bool working = false, bool opensApp = false)
    {
        Headline = title;
        Body = text;
        Action = next;
        PrimaryLabel = next switch
        {
            SetupAction.Install => "설치",
            SetupAction.Open => "Clevi 열기",
            SetupAction.Retry => "다시 시도",
            SetupAction.Recheck => "다시 확인",
            _ => string.Empty,
        };
        SecondaryLabel = secondary;
        IsWorking = working;
        IsIndeterminate = true;
        Progress = 0;
        Status = string.Empty;
        SecondaryOpensApp = opensApp;
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }
}
