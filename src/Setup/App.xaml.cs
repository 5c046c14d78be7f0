/*
 * Startup takes one of three paths. A payload-check request exits with the check's result before
 * any log exists. An update handoff request runs the unattended path. Anything else opens the
 * interactive wizard. Both window paths load the embedded payload through LoadPayload, which turns
 * a SetupFailure into a value so MainWindow can report it instead of the app crashing. Dispatcher
 * exceptions the code does not handle are logged and shown, and the app exits with code 1.
 */
using Dramerel.App.Ivy.Setup.Diagnostics;
using Dramerel.App.Ivy.Setup.Installation;
using Dramerel.App.Ivy.Setup.Payload;
using Dramerel.App.Ivy.Setup.Theme;
using Dramerel.App.Ivy.Setup.Update;
using Dramerel.App.Ivy.Services.Updates;
using System.Windows;
using System.Windows.Threading;

namespace Dramerel.App.Ivy.Setup;

public partial class App : Application
{
    private SetupLog? _log;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // This check runs before the log is created, so it writes no setup log, and the value
        // PayloadCheck.Run returns becomes the process exit code.
        if (PayloadCheck.IsRequested(e.Args))
        {
            Shutdown(PayloadCheck.Run(new EmbeddedPayloadSource(typeof(App).Assembly)));
            return;
        }

        _log = SetupLog.Create();
        _log.Info("TorraBex 시작: " + Environment.OSVersion.VersionString + " " + Environment.ProcessPath);

        // The handoff check comes after the log is created so that a rejected request is still
        // recorded.
        if (IvyUpdateHandoff.IsRequested(e.Args))
        {
            StartAutomaticUpdate(e.Args, _log);
            return;
        }

        // The handler is attached only on paths that create a window; the early-exit paths shut
        // down before this point.
        DispatcherUnhandledException += OnUnhandledException;
        SetupPalette.Attach(this);

        var source = new EmbeddedPayloadSource(typeof(App).Assembly);
        var (manifest, failure) = LoadPayload(source, _log);
        // A null request puts the window in interactive mode; the update path passes its parsed
        // request here instead.
        var window = new MainWindow(_log, source, manifest, failure, null);
        MainWindow = window;
        window.Show();
    }

    private void StartAutomaticUpdate(string[] args, SetupLog log)
    {
        if (!IvyUpdateHandoff.TryParseArguments(args, out var request, out var rejection))
        {
            log.Info("자동 업데이트 요청 거절: " + rejection);
            MessageBox.Show(
                "자동 업데이트는 Dramerel 앱에서 시작합니다. " +
                "Clevi를 설치하거나 업데이트하려면 TorraBex.exe를 그대로 실행하세요.",
                "Dramerel 설치",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            Shutdown(AutomaticUpdateExit.InvalidArguments);
            return;
        }

        var packaged = PackageContainer.HasPackageIdentity();
        // Under package identity the process relaunches itself once, outside the container;
        // setting Relayed to true in the rebuilt arguments stops the new copy from relaying again,
        // and the exit code tells the caller whether the relaunch started.
        if (packaged && !request.Relayed)
        {
            var relayed = PackageContainer.TryRelaunch(
                IvyUpdateHandoff.BuildArguments(request with { Relayed = true }));
            log.Info("패키지 실행 환경 밖으로 다시 실행: " + (relayed ? "시작" : "실패"));
            Shutdown(relayed ? IvyUpdateHandoff.RelayedExitCode : AutomaticUpdateExit.RelayFailed);
            return;
        }

        DispatcherUnhandledException += OnUnhandledException;
        SetupPalette.Attach(this);
        // The window is assigned as MainWindow but not shown here, so the process ends when that
        // window closes.
        ShutdownMode = ShutdownMode.OnMainWindowClose;

        var source = new EmbeddedPayloadSource(typeof(App).Assembly);
        var (manifest, failure) = LoadPayload(source, log);
        var window = new MainWindow(log, source, manifest, failure, request);
        MainWindow = window;
        // Execution reaches this line with packaged true only when the request was already
        // relayed, because an unrelayed packaged run shut down above.
        window.RunAutomaticAsync(packaged ? "SETUP-UPDATE-CONTAINER" : null);
    }

    private static (PayloadManifest? Manifest, SetupFailure? Failure) LoadPayload(
        IPayloadSource source,
        SetupLog log)
    {
        try
        {
            var manifest = PayloadLoader.Load(source);
            return (manifest, null);
        }
        catch (SetupFailure failure)
        {
            // Only SetupFailure is converted into a result; any other exception leaves this
            // method.
            log.Error("payload 검사 실패", failure);
            return (null, failure);
        }
    }

    private void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        _log?.Error("처리되지 않은 오류", e.Exception);
        // Marking the exception handled suppresses the default crash so that the message box and
        // the orderly Shutdown(1) can run.
        e.Handled = true;
        MessageBox.Show(
            "예기치 못한 문제로 설치 마법사를 닫습니다.\n오류 코드: " +
                SetupFailure.FormatHResult(e.Exception.HResult) +
                "\n로그: " + _log?.DirectoryPath,
            "Dramerel 설치",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
        Shutdown(1);
    }
}
