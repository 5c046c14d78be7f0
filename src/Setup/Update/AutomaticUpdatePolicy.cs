using Dramerel.App.Ivy.Setup.Installation;
using Dramerel.App.Ivy.Setup.Payload;

namespace Dramerel.App.Ivy.Setup.Update;

// Proceed, or stop with the code that Setup reports to Clevi (SetupFailure.AutomaticMessage's codes).
internal readonly record struct AutomaticUpdateCheck(bool Proceed, string Code)
{
    internal static readonly AutomaticUpdateCheck Passed = new(true, string.Empty);

    internal static AutomaticUpdateCheck Stop(string code) => new(false, code);
}

/// <summary>
/// The rules of an automatic update: it only ever replaces an older copy of this publisher's Clevi
/// with exactly the version that Clevi asked for, once that Clevi has let go.
/// </summary>
internal static class AutomaticUpdatePolicy
{
    // How long Clevi gets to save and exit after GO before the update stops as still running.
    internal static readonly TimeSpan ParentExitTimeout = TimeSpan.FromMinutes(1);

    internal static AutomaticUpdateCheck Decide(PayloadManifest manifest, InstallPlan plan, PackageVersion? expected)
    {
        if (expected != manifest.Package.Identity.Version)
            return AutomaticUpdateCheck.Stop("SETUP-UPDATE-MISMATCH");
        return plan.State switch
        {
            InstallState.UpdateAvailable => AutomaticUpdateCheck.Passed,
            InstallState.PublisherConflict => AutomaticUpdateCheck.Stop("SETUP-UPDATE-CONFLICT"),
            InstallState.NotInstalled => AutomaticUpdateCheck.Stop("SETUP-UPDATE-NOT-INSTALLED"),
            // Current or NewerInstalled: nothing older to replace.
            _ => AutomaticUpdateCheck.Stop("SETUP-UPDATE-NOT-NEWER"),
        };
    }

    internal static AutomaticUpdateCheck CheckParent(ParentSnapshot parent, long parentStartTime, InstalledPackage? installed)
    {
        if (installed is null)
            return AutomaticUpdateCheck.Stop("SETUP-UPDATE-NOT-INSTALLED");
        // A Clevi that has already exited leaves nothing to wait for.
        if (!parent.IsRunning)
            return AutomaticUpdateCheck.Passed;
        // A reused process id, or a process of another package, is not the Clevi that asked.
        return parent.StartTime == parentStartTime &&
            string.Equals(parent.PackageFamilyName, installed.FamilyName, StringComparison.OrdinalIgnoreCase)
            ? AutomaticUpdateCheck.Passed
            : AutomaticUpdateCheck.Stop("SETUP-UPDATE-PARENT");
    }

    internal static bool IsInstalledAsExpected(InstallPlan plan, PackageVersion? target) =>
        target is not null && plan.State == InstallState.Current && plan.Installed?.Version == target;
}
