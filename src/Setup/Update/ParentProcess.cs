using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Dramerel.App.Ivy.Setup.Update;

// StartTime is the process's creation time as a UTC FILETIME, as --parent-started carries it;
// PackageFamilyName is null for a process without package identity.
internal readonly record struct ParentSnapshot(bool IsRunning, long StartTime, string? PackageFamilyName);

/// <summary>
/// A handle to the Clevi process that started this update, kept open so that its process id
/// cannot be reused while Setup waits for it.
/// </summary>
internal sealed class ParentProcess : IDisposable
{
    private const uint QueryLimitedInformation = 0x1000;
    private const uint Synchronize = 0x00100000;
    private const uint WaitTimeout = 0x102;
    private readonly SafeProcessHandle handle;

    private ParentProcess(SafeProcessHandle handle) => this.handle = handle;

    internal static ParentProcess? Open(int processId)
    {
        var handle = OpenProcess(QueryLimitedInformation | Synchronize, false, processId);
        if (!handle.IsInvalid)
            return new ParentProcess(handle);
        handle.Dispose();
        return null;
    }

    internal ParentSnapshot Snapshot
    {
        get
        {
            if (WaitForSingleObject(handle, 0) != WaitTimeout || !GetProcessTimes(handle, out var created, out _, out _, out _))
                return new ParentSnapshot(false, 0, null);
            // The first call asks for the length; a process without identity fails both calls.
            var length = 0u;
            _ = GetPackageFamilyName(handle, ref length, null);
            var name = new char[length];
            var family = length > 0 && GetPackageFamilyName(handle, ref length, name) == 0
                ? new string(name, 0, (int)length - 1)
                : null;
            return new ParentSnapshot(true, created, family);
        }
    }

    internal async Task<bool> WaitForExitAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var exited = new ExitHandle(handle);
        var signalled = await Task.Run(() => WaitHandle.WaitAny([exited, cancellationToken.WaitHandle], timeout));
        if (signalled == 1)
            throw new OperationCanceledException(cancellationToken);
        return signalled == 0;
    }

    public void Dispose() => handle.Dispose();

    // Lets WaitHandle wait on the process handle, which is signalled when the process exits.
    private sealed class ExitHandle : WaitHandle
    {
        internal ExitHandle(SafeProcessHandle process) =>
            SafeWaitHandle = new SafeWaitHandle(process.DangerousGetHandle(), ownsHandle: false);
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int processId);

    [DllImport("kernel32.dll")]
    private static extern uint WaitForSingleObject(SafeProcessHandle handle, uint milliseconds);

    [DllImport("kernel32.dll")]
    private static extern bool GetProcessTimes(SafeProcessHandle handle, out long creation, out long exit, out long kernel, out long user);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetPackageFamilyName(SafeProcessHandle handle, ref uint length, char[]? name);
}
