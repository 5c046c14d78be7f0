using System.ComponentModel;
using System.Diagnostics;
using Dramerel.App.Ivy.Setup.Diagnostics;
using Dramerel.App.Ivy.Setup.Installation;
using Microsoft.Win32;

namespace Dramerel.App.Ivy.Setup.Prerequisites;

/// <summary>
/// The Evergreen WebView2 Runtime that Clevi needs: found through EdgeUpdate's client key, installed
/// with the bootstrapper from the payload.
/// </summary>
internal static class WebView2Runtime
{
    private const string ClientKey = @"Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

    internal static string? FindInstalledVersion()
    {
        // A per-machine install registers under the 32-bit view of HKLM, a per-user one under HKCU.
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
        foreach (var root in new[] { machine, Registry.CurrentUser })
        {
            using var key = root.OpenSubKey(@"Software\" + ClientKey);
            // A missing, empty or 0.0.0.0 version means the runtime is absent or was removed.
            if (key?.GetValue("pv") is string version && version.Length > 0 && version != "0.0.0.0")
                return version;
        }
        return null;
    }

    internal static async Task InstallAsync(string bootstrapperPath, SetupLog log, CancellationToken cancellationToken)
    {
        log.Info("WebView2 런타임 설치 시작: " + bootstrapperPath);
        int exitCode;
        try
        {
            using var process = Process.Start(new ProcessStartInfo(bootstrapperPath, "/silent /install") { UseShellExecute = false })
                ?? throw new InvalidOperationException("The bootstrapper did not start.");
            // Cancelling stops the wait only; the bootstrapper finishes or fails on its own.
            await process.WaitForExitAsync(cancellationToken);
            exitCode = process.ExitCode;
        }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException)
        {
            log.Error("WebView2 런타임 설치 프로그램 실행 실패", error);
            throw Failure(error);
        }

        log.Info("WebView2 런타임 설치 종료: exit=" + SetupFailure.FormatHResult(exitCode));
        if (exitCode != 0)
            throw Failure(null);
    }

    private static SetupFailure Failure(Exception? inner) => new(
        "SETUP-WEBVIEW2",
        "Clevi에 필요한 Microsoft Edge WebView2 런타임을 설치하지 못했습니다. 런타임은 Microsoft에서 받아 오므로 인터넷 연결을 확인한 뒤 다시 시도하세요.",
        inner);
}
