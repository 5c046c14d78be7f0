/*
 * Runs the setup window in one of two modes. In interactive mode, Loaded calls RefreshAsync, which
 * plans against the installed package and shows the result. The primary button then reaches
 * RunAsync, which re-plans, installs the WebView2 runtime if it is absent, and either installs
 * through InstallAsync or launches the app. In automatic mode, RunAutomaticAsync talks to the
 * caller over a named-pipe handoff, prepares everything before answering ready, and runs
 * RunAutomaticInstallAsync only after a Go. When the window closes, the app shuts down with
 * automaticExitCode. The operation field marks the single running task and is what cancellation
 * targets, and closeWhenIdle defers closing until that task's finally block runs.
 */
using Dramerel.App.Ivy.Setup.Diagnostics;
using Dramerel.App.Ivy.Setup.Installation;
using Dramerel.App.Ivy.Setup.Payload;
using Dramerel.App.Ivy.Setup.Update;
using Dramerel.App.Ivy.Setup.Prerequisites;
using Dramerel.App.Ivy.Setup.Theme;
using Dramerel.App.Ivy.Services.Updates;
using Dramerel.App.Ivy.WinUI;
using System.Windows;
using System.Windows.Automation.Peers;
using System.ComponentModel;

namespace Dramerel.App.Ivy.Setup;

internal partial class MainWindow : Window
{
    /// <summary>
    /// Bound as DataContext; every screen change goes through this view model.
    /// </summary>
    private readonly SetupViewModel view = new();
    private readonly SetupLog log;
    private readonly IPayloadSource source;
    /// <summary>
    /// Null when no payload is present, while loadFailure is set when a payload failed to load;
    /// both are checked before any install step.
    /// </summary>
    private readonly PayloadManifest? manifest;
    private readonly PackageDeployment deployment = new();
    private readonly SetupFailure? loadFailure;
    /// <summary>
    /// A non-null value selects automatic mode, in which the constructor skips the Loaded refresh.
    /// </summary>
    private readonly IvyUpdateHandoffArguments? automatic;
    /// <summary>
    /// Paths of the extracted dependency packages, filled by PrepareAutomaticAsync and passed to
    /// DeployAutomaticAsync.
    /// </summary>
    private IReadOnlyList<string> automaticDependencies = Array.Empty<string>();
    /// <summary>
    /// This is the exit code reported if the window closes before an automatic run sets another.
    /// The catch blocks also use Failed for failure, Cancelled for cancellation and Updated for success.
    /// </summary>
    private int automaticExitCode = AutomaticUpdateExit.Failed;
    /// <summary>
    /// The plan the user last saw or that was last confirmed; RunAsync and InstallAsync compare a
    /// fresh plan against it to detect changes made outside setup.
    /// </summary>
    private InstallPlan? plan;
    /// <summary>
    /// The action RunAsync last ran, which Retry repeats; the default value means nothing has run,
    /// so Retry is ignored.
    /// </summary>
    private SetupAction lastOperation;
    /// <summary>
    /// Non-null while an install, launch or automatic run is in progress. It blocks a second start,
    /// is what RequestCancel cancels, and is cleared in each finally block.
    /// </summary>
    private CancellationTokenSource? operation;
    /// <summary>
    /// Set by a close request during an operation or after a finished launch; the finally blocks
    /// call Close once operation is null again.
    /// </summary>
    private bool closeWhenIdle;
    /// <summary>
    /// Lets FinishAutomaticAsync run once, since both the direct calls and the Closed handler reach
    /// it.
    /// </summary>
    private bool finishingAutomatic;
    /// <summary>
    /// In automatic mode this is taken in PrepareAutomaticAsync and kept, even after a refusal,
    /// until FinishAutomaticAsync disposes it.
    /// </summary>
    private SetupDeploymentLock? deploymentLock;
    private ParentProcess? parent;
    private SetupWorkspace? automaticWorkspace;
    private ExtractedFile? automaticPackage;
    private PackageVersion? automaticTarget;
    internal MainWindow(SetupLog log, IPayloadSource source, PayloadManifest? manifest,
        SetupFailure? loadFailure, IvyUpdateHandoffArguments? automatic = null)
    {
        this.log = log; this.source = source; this.manifest = manifest; this.loadFailure = loadFailure; this.automatic = automatic;
        InitializeComponent();
        DataContext = view;
        // The last argument tells the view model whether this is an automatic run.
        view.Initialize(manifest, log.FilePath, automatic is not null);
        view.PropertyChanged += (_, args) =>
        {
            // Queued on the dispatcher, so the announcement is raised after the current property
            // change has been handled.
            if (args.PropertyName == nameof(SetupViewModel.Headline)) _ = Dispatcher.InvokeAsync(AnnounceHeadline);
        };
        // Applied at SourceInitialized because the window handle exists from that point.
        SourceInitialized += (_, _) => SetupPalette.ApplyTitleBar(this);
        // Automatic mode does not refresh here; its work starts in RunAutomaticAsync.
        if (automatic is null) Loaded += async (_, _) => await RefreshAsync();
    }

    /// <summary>
    /// A non-null refusal code skips preparation but is still reported over the pipe. The window is
    /// shown only after the caller answers Go.
    /// </summary>
    internal async void RunAutomaticAsync(string? refusal)
    {
        var request = automatic!;
        // Subscribed first, so closing the window at any later point shuts the app down with
        // automaticExitCode, which stays Failed until a run sets it.
        Closed += OnAutomaticClosed;
        // The handoff stays open until this method returns, which is after the whole install.
        using var handoff = await UpdateHandoff.ConnectAsync(request.PipeName);
        // HELLO names this process, which after a relaunch is not the one Clevi started.
        if (handoff is null || !await handoff.SendAsync(IvyUpdateHandoff.Hello(Environment.ProcessId)))
        {
            log.Info("자동 업데이트: Clevi와 연결하지 못함");
            await FinishAutomaticAsync(AutomaticUpdateExit.AppLost);
            return;
        }
        // Null means preparation succeeded; any string is a refusal code that is sent as Fail and
        // mapped to an exit code by ForRefusal.
        var code = refusal ?? await PrepareAutomaticAsync(request);
        if (code is not null)
        {
            log.Info("자동 업데이트 거절: " + code);
            await handoff.SendAsync(IvyUpdateHandoff.Fail(code));
            await FinishAutomaticAsync(AutomaticUpdateExit.ForRefusal(code));
            return;
        }
        var decision = await handoff.ReadyAsync();
        log.Info("자동 업데이트 응답: " + decision);
        if (decision != HandoffDecision.Go)
        {
            // Cancel maps to Cancelled; any other non-Go answer is treated as the app being lost.
            await FinishAutomaticAsync(decision == HandoffDecision.Cancel ? AutomaticUpdateExit.Cancelled : AutomaticUpdateExit.AppLost);
            return;
        }
        Show();
        await RunAutomaticInstallAsync();
    }

    /// <summary>
    /// Depends on PrepareAutomaticAsync having set automaticPackage and automaticDependencies.
    /// </summary>
    private Task DeployAutomaticAsync(CancellationToken token) =>
        deployment.AddAsync(automaticPackage!.Path, automaticDependencies, new Progress<double>(view.SetProgress), log, token);

    /// <summary>
    /// Returns null to go ahead or a refusal code. The checks run in a fixed order: lock, payload,
    /// version argument, policy, parent process, then extraction, so the first one that fails
    /// supplies the code.
    /// </summary>
    private async Task<string?> PrepareAutomaticAsync(IvyUpdateHandoffArguments request)
    {
        // The lock is taken before anything else, so a busy installer is reported even when the
        // payload is also bad.
        deploymentLock = SetupDeploymentLock.TryAcquire(); if (deploymentLock is null) return "SETUP-UPDATE-BUSY";
        if (loadFailure is not null || manifest is null) return "SETUP-UPDATE-PAYLOAD";
        if (!PackageVersion.TryParse(request.PackageVersion, out var expected)) return "SETUP-UPDATE-ARGS";
        try
        {
            var identity = manifest.Package.Identity;
            var fresh = await Task.Run(() => deployment.FindByName(identity.Name, log));
            var current = InstallPlanner.Plan(identity, fresh);
            var decision = AutomaticUpdatePolicy.Decide(manifest, current, expected); if (!decision.Proceed) return decision.Code;
            // If the parent cannot be opened, an empty snapshot with false, 0 and null goes to
            // CheckParent, and the policy decides.
            parent = ParentProcess.Open(request.ParentProcessId);
            var probe = AutomaticUpdatePolicy.CheckParent(parent?.Snapshot ?? new ParentSnapshot(false, 0, null), request.ParentStartTime, current.Installed);
            if (!probe.Proceed) return probe.Code;
            // Stored in the field before extraction, so FinishAutomaticAsync still cleans the
            // folder if extraction throws.
            var workspace = automaticWorkspace = SetupWorkspace.Create();
            (automaticPackage, automaticDependencies) = await Task.Run(() =>
            {
                var package = workspace.Hold(PayloadExtractor.Extract(source, manifest.Package, workspace.DirectoryPath));
                var dependencies = manifest.Dependencies.Select(dependency => workspace.Hold(PayloadExtractor.Extract(source, dependency, workspace.DirectoryPath)).Path).ToList();
                return (package, dependencies);
            });
            // plan and automaticTarget are set only when every check has passed.
            plan = current; automaticTarget = expected;
            return null;
        }
        catch (SetupFailure failure) { log.Error("자동 업데이트 준비 실패", failure); return failure.Code.StartsWith("SETUP-PAYLOAD", StringComparison.Ordinal) ? "SETUP-UPDATE-PAYLOAD" : "SETUP-UPDATE-PREPARE"; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException) { log.Error("자동 업데이트 준비 실패", error); return "SETUP-UPDATE-PREPARE"; }
    }

    /// <summary>
    /// The outer try/finally clears operation and performs a deferred close after whichever inner
    /// catch ran. On Retry in automatic mode this runs again with the files extracted during
    /// preparation.
    /// </summary>
    private async Task RunAutomaticInstallAsync()
    {
        if (manifest is null || automaticPackage is null || operation is not null) return;
        using var cancellation = new CancellationTokenSource();
        try
        {
        operation = cancellation; var token = cancellation.Token; var identity = manifest.Package.Identity;
        try
        {
            view.ShowWorking("Clevi를 종료하는 중", "실행 중인 Clevi가 저장을 마치고 끝나기를 기다립니다.", "Dramerel 종료 대기 중", true);
            // WaitForExitAsync returning false means the parent outlived ParentExitTimeout, which
            // becomes SETUP-UPDATE-STILL-RUNNING.
            if (parent is not null && !await parent.WaitForExitAsync(AutomaticUpdatePolicy.ParentExitTimeout, token))
                throw SetupFailure.Automatic("SETUP-UPDATE-STILL-RUNNING");
            if (WebView2Runtime.FindInstalledVersion() is null)
            {
                view.ShowWorking("필요한 구성 요소를 설치하는 중", "Microsoft Edge WebView2 런타임을 Microsoft에서 받아 설치합니다.", "WebView2 런타임 설치 중", true);
                var workspace = automaticWorkspace!;
                var bootstrap = await Task.Run(() => workspace.Hold(PayloadExtractor.Extract(source, manifest.WebView2Bootstrapper, workspace.DirectoryPath, token)), token);
                await WebView2Runtime.InstallAsync(bootstrap.Path, log, token);
            }
            var fresh = await Task.Run(() => deployment.FindByName(identity.Name, log), token);
            var latest = InstallPlanner.Plan(identity, fresh);
            // If the target version is already installed, for example on a retry after a deploy
            // that succeeded, the deploy is skipped and only the finishing steps run.
            if (!AutomaticUpdatePolicy.IsInstalledAsExpected(latest, automaticTarget))
            {
                // The policy is asked again because the installed state may have changed since
                // preparation.
                var decision = AutomaticUpdatePolicy.Decide(manifest, latest, automaticTarget);
                if (!decision.Proceed) throw SetupFailure.Automatic(decision.Code);
                view.ShowWorking("Clevi를 업데이트하는 중", "로그인 정보와 설정은 그대로 유지됩니다. 끝나면 Clevi를 다시 엽니다.", "업데이트 중", false);
                await DeployAutomaticAsync(token);
                fresh = await Task.Run(() => deployment.FindByName(identity.Name, log));
                latest = InstallPlanner.Plan(identity, fresh);
                if (!AutomaticUpdatePolicy.IsInstalledAsExpected(latest, automaticTarget))
                    throw new SetupFailure("SETUP-VERIFY", "설치는 끝났지만 설치된 Clevi를 확인하지 못했습니다. 다시 시도하세요.", null);
            }
            plan = latest;
            view.ShowFinalizing(true);
            await Task.Run(() => ReconcileProtocolHandlers(latest));
            await CleanupWorkspaceAsync(automaticWorkspace);
            log.Info($"자동 업데이트 완료: {latest.Installed!.Version}");
            // Updated is set before the relaunch, so a failed launch still exits as updated.
            automaticExitCode = AutomaticUpdateExit.Updated;
            if (automatic!.Restart)
            {
                view.ShowWorking("Clevi를 여는 중", "업데이트를 마쳤습니다. Clevi를 다시 엽니다.", "여는 중", true);
                var launched = false;
                try { launched = await deployment.LaunchAsync(identity); }
                catch (Exception error) when (error is System.Runtime.InteropServices.COMException or UnauthorizedAccessException) { log.Error("자동 업데이트 뒤 Dramerel 실행 실패", error); }
                // On a failed launch, the method shows the finished screen and returns without
                // setting closeWhenIdle, so the window stays open for the user.
                if (!launched) { log.Info("자동 업데이트 뒤 Dramerel 실행 실패"); view.ShowFinished(true, latest.Installed.Version); FocusPrimary(); return; }
            }
            // The finally block closes the window, and OnAutomaticClosed then shuts the app down
            // with the exit code.
            closeWhenIdle = true;
        }
        catch (OperationCanceledException) { log.Info("사용자가 자동 업데이트를 취소함"); automaticExitCode = AutomaticUpdateExit.Cancelled; if (!closeWhenIdle) { view.ShowAutomaticCancelled(); FocusPrimary(); } }
        catch (SetupFailure failure) { log.Error("자동 업데이트 실패", failure); automaticExitCode = AutomaticUpdateExit.Failed; view.ShowAutomaticFailure(failure); FocusPrimary(); }
        catch (Exception error) { log.Error("자동 업데이트 중 예기치 못한 오류", error); automaticExitCode = AutomaticUpdateExit.Failed; view.ShowAutomaticFailure(new SetupFailure(SetupFailure.FormatHResult(error.HResult), "예기치 못한 문제로 업데이트를 멈췄습니다. 다시 시도해도 같다면 오류 코드와 로그 폴더를 지원팀에 알려 주세요.", null)); FocusPrimary(); }
        }
        finally
        {
            operation = null;
            if (closeWhenIdle) Close();
        }
    }

    /// <summary>
    /// Secondary-button path after an automatic run: a successful launch closes the window, and a
    /// false result or a caught error shows SETUP-LAUNCH.
    /// </summary>
    private async Task OpenInstalledAfterAutomaticAsync()
    {
        if (manifest is null || operation is not null) return;
        try { if (await deployment.LaunchAsync(manifest.Package.Identity)) { Close(); return; } }
        catch (Exception error) when (error is System.Runtime.InteropServices.COMException or UnauthorizedAccessException) { log.Error("Dramerel 열기 실패", error); }
        view.ShowAutomaticFailure(new SetupFailure("SETUP-LAUNCH", "Clevi를 열지 못했습니다. 시작 메뉴에서 Clevi를 찾아 여세요.", null));
    }

    /// <summary>
    /// Cleans the workspace and releases the parent handle and lock before Application.Shutdown,
    /// whose argument becomes the process exit code seen by the caller.
    /// </summary>
    private async Task FinishAutomaticAsync(int exitCode)
    {
        if (finishingAutomatic)
            return;
        finishingAutomatic = true;
        await CleanupWorkspaceAsync(automaticWorkspace); automaticWorkspace = null;
        parent?.Dispose(); parent = null; deploymentLock?.Dispose(); deploymentLock = null;
        Application.Current.Shutdown(exitCode);
    }

    /// <summary>
    /// While an operation runs, the close is refused and turned into a cancel request; that
    /// operation's finally block calls Close again once operation is null, and the close then goes
    /// through.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (operation is not null) { e.Cancel = true; closeWhenIdle = true; RequestCancel(); }
        base.OnClosing(e);
    }

    /// <summary>
    /// The optional notice is shown with the plan. loadFailure is checked before a missing
    /// manifest, and any error lands on a failure screen whose action is Recheck.
    /// </summary>
    private async Task RefreshAsync(string? notice = null)
    {
        view.ShowChecking();
        if (loadFailure is not null) { view.ShowInvalidPayload(loadFailure); return; }
        if (manifest is null) { view.ShowMissingPayload(); return; }
        try
        {
            var webView = await Task.Run(WebView2Runtime.FindInstalledVersion);
            var fresh = await Task.Run(() => deployment.FindByName(manifest.Package.Identity.Name, log));
            plan = InstallPlanner.Plan(manifest.Package.Identity, fresh);
            // The WebView2 value logs as "(none)" when no runtime is found.
            log.Info($"판정: {plan.State} payload={manifest.Package.Identity.Version} installed={plan.Installed?.Version} conflicts={plan.Conflicts.Count} webview2={webView ?? "(none)"}");
            view.ShowPlan(manifest, plan, webView is null, notice);
            FocusPrimary();
        }
        catch (Exception error)
        {
            log.Error("설치 상태 확인 실패", error);
            view.ShowFailure(new SetupFailure(SetupFailure.FormatHResult(error.HResult), "설치 상태를 확인하지 못했습니다. 잠시 뒤 다시 확인하세요.", null), SetupAction.Recheck);
        }
    }

    /// <summary>
    /// Case order matters. Retry goes to the automatic install when in automatic mode, otherwise to
    /// the last RunAsync action if one exists. Retry with no previous action matches no case and
    /// does nothing.
    /// </summary>
    private async void OnPrimary(object sender, RoutedEventArgs e)
    {
        SetupAction action = view.Action;
        switch (action)
        {
            case SetupAction.Retry when automatic is not null:
                await RunAutomaticInstallAsync();
                return;
            case SetupAction.Retry when lastOperation != default:
                await RunAsync(lastOperation);
                return;
            case SetupAction.Install or SetupAction.Open:
                await RunAsync(action);
                return;
            case SetupAction.Recheck:
                await RefreshAsync();
                return;
        }
    }

    /// <summary>
    /// One button serves three roles: cancel while busy, open the app when the view says so, and
    /// otherwise close.
    /// </summary>
    private async void OnSecondary(object sender, RoutedEventArgs e)
    {
        if (operation is not null) RequestCancel();
        else if (view.SecondaryOpensApp) await OpenInstalledAfterAutomaticAsync();
        else Close();
    }

    private async void OnAutomaticClosed(object? sender, EventArgs e) => await FinishAutomaticAsync(automaticExitCode);

    /// <summary>
    /// Re-plans before acting. Any change in state or installed version, or a publisher conflict,
    /// refreshes the screen with a notice and returns, so the user has to press again. A workspace
    /// created for WebView2 is reused for the install, and the finally block cleans it whether the
    /// operation succeeded, failed or was cancelled.
    /// </summary>
    private async Task RunAsync(SetupAction kind)
    {
        if (manifest is null || operation is not null) return;
        lastOperation = kind;
        using var cancellation = new CancellationTokenSource();
        operation = cancellation;
        SetupWorkspace? workspace = null;
        var token = cancellation.Token;
        var identity = manifest.Package.Identity;
        try
        {
            var fresh = await Task.Run(() => deployment.FindByName(identity.Name, log), token);
            var current = InstallPlanner.Plan(identity, fresh);
            if (plan is null || current.State != plan.State || current.Installed != plan.Installed || current.State == InstallState.PublisherConflict)
            {
                await RefreshAsync("설치 상태가 바뀌어 다시 확인했습니다. 내용을 확인한 뒤 다시 눌러 주세요.");
                return;
            }
            if (WebView2Runtime.FindInstalledVersion() is null)
            {
                view.ShowWorking("필요한 구성 요소를 설치하는 중", "Microsoft Edge WebView2 런타임을 Microsoft에서 받아 설치합니다. 인터넷 연결이 필요하며 몇 분 걸릴 수 있습니다.", "WebView2 런타임 설치 중", true);
                workspace = SetupWorkspace.Create();
                var bootstrap = await Task.Run(() => workspace.Hold(PayloadExtractor.Extract(source, manifest.WebView2Bootstrapper, workspace.DirectoryPath, token)), token);
                await WebView2Runtime.InstallAsync(bootstrap.Path, log, token);
            }
            if (kind == SetupAction.Install)
            {
                workspace ??= SetupWorkspace.Create();
                await InstallAsync(workspace, identity, token);
            }
            else
            {
                view.ShowWorking("Clevi를 여는 중", "잠시만 기다려 주세요.", "여는 중", true);
                if (!await deployment.LaunchAsync(identity)) throw new SetupFailure("SETUP-LAUNCH", "Clevi를 열지 못했습니다. 시작 메뉴에서 Clevi를 찾아 여세요.", null);
                // Protocol handlers are reconciled after a successful launch as well as after
                // installs.
                if (plan is not null) await Task.Run(() => ReconcileProtocolHandlers(plan));
                log.Info("Dramerel 실행 요청 완료"); closeWhenIdle = true;
            }
        }
        catch (OperationCanceledException) { log.Info("사용자가 취소함"); if (!closeWhenIdle) await RefreshAsync("취소했습니다. 필요할 때 다시 진행할 수 있습니다."); }
        catch (SetupFailure failure) { log.Error("단계 실패", failure); view.ShowFailure(failure, SetupAction.Retry); FocusPrimary(); }
        catch (Exception error) { log.Error("예기치 못한 오류", error); view.ShowFailure(new SetupFailure(SetupFailure.FormatHResult(error.HResult), "예기치 못한 문제로 멈췄습니다. 다시 시도해도 같다면 오류 코드와 로그 폴더를 지원팀에 알려 주세요.", null), SetupAction.Retry); FocusPrimary(); }
        finally
        {
            await CleanupWorkspaceAsync(workspace);
            operation = null;
            if (closeWhenIdle) Close();
        }
    }

    /// <summary>
    /// Extracts the payload first, then plans again, because extraction can take a while and the
    /// installed state may change meanwhile. The install proceeds only if the state still matches
    /// and the plan reports that it mutates.
    /// </summary>
    private async Task InstallAsync(SetupWorkspace workspace, PackageIdentity identity, CancellationToken token)
    {
        view.ShowWorking("설치 파일을 확인하는 중", "설치 파일이 온전한지 확인하고 있습니다.", "확인 중", true);
        var payload = manifest!;
        var (package, dependencies) = await Task.Run(() =>
        {
            var installer = workspace.Hold(PayloadExtractor.Extract(source, payload.Package, workspace.DirectoryPath, token));
            var packages = payload.Dependencies.Select(dependency => workspace.Hold(PayloadExtractor.Extract(source, dependency, workspace.DirectoryPath, token)).Path).ToList();
            return (installer, packages);
        }, token);

        var fresh = await Task.Run(() => deployment.FindByName(identity.Name, log), token);
        var latest = InstallPlanner.Plan(identity, fresh);
        if (plan is null || latest.State != plan.State || !latest.Mutates)
        {
            log.Info($"설치 직전 판정 변경: {plan?.State} -> {latest.State}");
            await RefreshAsync("설치 상태가 바뀌어 다시 확인했습니다. 내용을 확인한 뒤 다시 눌러 주세요.");
            return;
        }
        var updating = latest.State == InstallState.UpdateAvailable;
        // The lock is held until this method returns, which covers the deploy, verification and
        // finalizing; if it cannot be taken, the error is SETUP-BUSY.
        using var installLock = SetupDeploymentLock.TryAcquire() ?? throw new SetupFailure("SETUP-BUSY", "다른 Dramerel 설치·업데이트가 진행 중입니다. 끝난 뒤 다시 시도하세요.", null);
        view.ShowWorking(updating ? "Clevi를 업데이트하는 중" : "Clevi를 설치하는 중", updating ? "로그인 정보와 설정은 그대로 유지됩니다." : "지금 Windows 사용자 계정에 설치합니다.", updating ? "업데이트 중" : "설치 중", false);
        var progress = new Progress<double>(view.SetProgress);
        await deployment.AddAsync(package.Path, dependencies, progress, log, token);
        fresh = await Task.Run(() => deployment.FindByName(identity.Name, log));
        var after = InstallPlanner.Plan(identity, fresh);
        // Success requires the package to read as Current with a known installed version; anything
        // else is SETUP-VERIFY.
        if (after.State != InstallState.Current || after.Installed == null)
            throw new SetupFailure("SETUP-VERIFY", "설치는 끝났지만 설치된 Clevi를 확인하지 못했습니다. 다시 시도하세요.", null);
        plan = after;
        view.ShowFinalizing(updating);
        await Task.Run(() => ReconcileProtocolHandlers(after));
        await CleanupWorkspaceAsync(workspace);
        log.Info($"{(updating ? "업데이트" : "설치")} 완료: {after.Installed.Version}");
        view.ShowFinished(updating, after.Installed.Version); FocusPrimary();
    }
    /// <summary>
    /// A null workspace is a no-op. If disposal finishes synchronously, nothing is logged;
    /// otherwise the start and the elapsed milliseconds are logged. A fault that happens
    /// synchronously is rethrown by the await.
    /// </summary>
    private async Task CleanupWorkspaceAsync(SetupWorkspace? workspace)
    {
        if (workspace is null)
            return;
        var elapsed = System.Diagnostics.Stopwatch.StartNew();
        var disposal = workspace.DisposeAsync();
        if (disposal.IsCompletedSuccessfully)
            return;
        log.Info("임시 설치 파일 정리 시작");
        await disposal;
        log.Info($"임시 설치 파일 정리 완료: elapsedMs={elapsed.ElapsedMilliseconds}");
    }

    private void ReconcileProtocolHandlers(InstallPlan current)
    {
        // Skipped when the plan has conflicts or does not open the installed app. Only access,
        // security and IO errors are logged and swallowed; other errors propagate to the caller.
        if (current.Conflicts.Count > 0 || !current.OpensInstalled) return;
        try { WindowsProtocolRegistration.Reconcile(null); }
        catch (Exception error) when (error is UnauthorizedAccessException or System.Security.SecurityException or IOException) { log.Error("이전 로그인 링크 연결 정리 실패", error); }
    }

    /// <summary>
    /// Ignored when idle or when cancellation was already requested, so repeated clicks or close
    /// attempts show the cancelling state once.
    /// </summary>
    private void RequestCancel()
    {
        if (operation is null || operation.IsCancellationRequested) return;
        view.ShowCancelling(); operation.Cancel();
    }

    private void OnOpenLogs(object sender, RoutedEventArgs e) => OpenShell(log.DirectoryPath);
    private void OnOpenAppSettings(object sender, RoutedEventArgs e) => OpenShell("ms-settings:appsfeatures");
    /// <summary>
    /// UseShellExecute lets both a folder path and the ms-settings URI open with their shell
    /// handlers. The started process, if any is returned, is disposed at once.
    /// </summary>
    private void OpenShell(string target)
    {
        try
        {
            var process = new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true };
            System.Diagnostics.Process.Start(process)?.Dispose();
        }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException) { log.Error("셸 열기 실패: " + target, error); }
    }

    /// <summary>
    /// Queued on the dispatcher so the check runs after the current work, and focus moves only to a
    /// button that is visible and enabled.
    /// </summary>
    private void FocusPrimary() => _ = Dispatcher.InvokeAsync(() =>
    {
        if (PrimaryButton.IsVisible && PrimaryButton.IsEnabled) PrimaryButton.Focus();
    });

    /// <summary>
    /// Reuses or creates the automation peer for the headline and raises LiveRegionChanged, so
    /// assistive tools read out the new headline.
    /// </summary>
    private void AnnounceHeadline()
    {
        var peer = UIElementAutomationPeer.FromElement(HeadlineText) ?? UIElementAutomationPeer.CreatePeerForElement(HeadlineText);
        peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }
}
