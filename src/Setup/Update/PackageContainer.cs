using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Dramerel.App.Ivy.Setup.Update;

/// <summary>
/// Clevi's package container: a Setup started by Clevi may inherit its package identity, and a
/// packaged process cannot replace its own package. Setup then starts itself again outside it.
/// </summary>
internal static class PackageContainer
{
    private const int NoPackage = 15700; // APPMODEL_ERROR_NO_PACKAGE
    private const uint ExtendedStartupInfoPresent = 0x00080000;
    private const uint UnicodeEnvironment = 0x00000400;
    private static readonly IntPtr DesktopAppPolicy = 0x00020012; // PROC_THREAD_ATTRIBUTE_DESKTOP_APP_POLICY
    private const uint BreakawayEnableProcessTree = 0x1;

    internal static bool HasPackageIdentity()
    {
        var length = 0u;
        return GetCurrentPackageFullName(ref length, null) != NoPackage;
    }

    internal static bool TryRelaunch(IReadOnlyList<string> arguments)
    {
        var executable = Environment.ProcessPath;
        if (executable is null)
            return false;
        // CreateProcess may write into the command line, so it gets a copy of its own.
        var commandLine = string.Join(" ", new[] { executable }.Concat(arguments).Select(Quote));

        var size = IntPtr.Zero;
        InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref size);
        var attributes = Marshal.AllocHGlobal(size);
        var policy = Marshal.AllocHGlobal(sizeof(uint));
        try
        {
            Marshal.WriteInt32(policy, (int)BreakawayEnableProcessTree);
            if (!InitializeProcThreadAttributeList(attributes, 1, 0, ref size))
                return false;
            try
            {
                var startup = new StartupInfoEx { AttributeList = attributes };
                startup.StartupInfo.Size = Marshal.SizeOf<StartupInfoEx>();
                if (!UpdateProcThreadAttribute(attributes, 0, DesktopAppPolicy, policy, sizeof(uint), IntPtr.Zero, IntPtr.Zero) ||
                    !CreateProcess(executable, (commandLine + "\0").ToCharArray(), IntPtr.Zero, IntPtr.Zero, false,
                        ExtendedStartupInfoPresent | UnicodeEnvironment, IntPtr.Zero, null, ref startup, out var process))
                    return false;
                CloseHandle(process.Process);
                CloseHandle(process.Thread);
                return true;
            }
            finally
            {
                DeleteProcThreadAttributeList(attributes);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(policy);
            Marshal.FreeHGlobal(attributes);
        }
    }

    // Quotes one argument the way CommandLineToArgvW reads it back: backslashes are doubled before
    // a quote and at the end, and quotes are escaped.
    private static string Quote(string argument) =>
        "\"" + Regex.Replace(Regex.Replace(argument, "(\\\\*)\"", "$1$1\\\""), "(\\\\+)$", "$1$1") + "\"";

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        internal int Size;
        internal string? Reserved, Desktop, Title;
        internal int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
        internal short ShowWindow, Reserved2;
        internal IntPtr Reserved3, StdInput, StdOutput, StdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct StartupInfoEx
    {
        internal StartupInfo StartupInfo;
        internal IntPtr AttributeList;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        internal IntPtr Process, Thread;
        internal int ProcessId, ThreadId;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref uint length, char[]? name);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool InitializeProcThreadAttributeList(IntPtr list, int count, int flags, ref IntPtr size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool UpdateProcThreadAttribute(IntPtr list, uint flags, IntPtr attribute, IntPtr value, IntPtr size, IntPtr previous, IntPtr returnSize);

    [DllImport("kernel32.dll")]
    private static extern void DeleteProcThreadAttributeList(IntPtr list);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcess(string application, char[] commandLine, IntPtr processAttributes, IntPtr threadAttributes,
        bool inheritHandles, uint flags, IntPtr environment, string? directory, ref StartupInfoEx startup, out ProcessInformation process);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);
}
