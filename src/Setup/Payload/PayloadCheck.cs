using Dramerel.App.Ivy.Setup.Installation;

namespace Dramerel.App.Ivy.Setup.Payload;

/// <summary>
/// TorraBex.exe --check-payload: loads the manifest and extracts every file it names into a
/// workspace that is then removed. The result is the process's exit code.
/// </summary>
internal static class PayloadCheck
{
    internal const string Switch = "--check-payload";
    internal const int Passed = 0;
    // 1 is the crash handler's, so the check's own failures start at 2.
    internal const int NoPayload = 2;
    internal const int Damaged = 3;

    internal static bool IsRequested(string[] args) => args.Contains(Switch, StringComparer.Ordinal);

    internal static int Run(IPayloadSource source)
    {
        try
        {
            var manifest = PayloadLoader.Load(source);
            if (manifest is null)
                return NoPayload;
            var workspace = SetupWorkspace.Create();
            try
            {
                foreach (var item in manifest.Items)
                    workspace.Hold(PayloadExtractor.Extract(source, item, workspace.DirectoryPath));
            }
            finally
            {
                workspace.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
            return Passed;
        }
        catch (SetupFailure)
        {
            return Damaged;
        }
    }
}
