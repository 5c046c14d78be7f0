/*
 * Checks the rules that gate an automatic update. Decide weighs the install plan and the version
 * the caller expects against the manifest's package. CheckParent matches the requesting process
 * against the installed copy. IsInstalledAsExpected confirms the result, and ForRefusal turns a
 * refusal code into an exit value. Every case is built from one target version and one older
 * installed copy, so only the input under test changes.
 */
using Dramerel.App.Ivy.Setup.Installation;
using Dramerel.App.Ivy.Setup.Payload;
using Dramerel.App.Ivy.Setup.Update;

namespace Dramerel.App.Ivy.Setup.Tests;

public sealed class AutomaticUpdatePolicyTests
{
    /// <summary>
    /// The manifest's package version; every case that should proceed passes this same value as the
    /// expected version.
    /// </summary>
    private static readonly PackageVersion Target = new(1, 4, 0, 0);
    private static readonly PayloadManifest Manifest = new(
        new PayloadPackage("Clevi.msix", 1, "00", new PackageIdentity("Dramerel.App.Ivy", "CN=Dramerel", Target, "x64")),
        [],
        new PayloadItem("Setup.exe", 1, "00"));
    private static readonly InstalledPackage Installed = new("Dramerel.App.Ivy", "CN=Dramerel", new PackageVersion(1, 3, 0, 0), "x64", "Dramerel.App.Ivy_abc", false);

    /// <summary>
    /// Only the state varies, with this installed copy and no other copies, so each Decide result
    /// depends on the state and the expected version alone.
    /// </summary>
    private static InstallPlan Plan(InstallState state) => new(state, Installed, []);

    [Fact]
    public void OnlyTheExpectedVersionOverAnOlderCopyProceeds()
    {
        Assert.True(AutomaticUpdatePolicy.Decide(Manifest, Plan(InstallState.UpdateAvailable), Target).Proceed);
        // A null expected version, and one that differs from the manifest's, both give the
        // mismatch code even though an update is available.
        Assert.Equal("SETUP-UPDATE-MISMATCH", AutomaticUpdatePolicy.Decide(Manifest, Plan(InstallState.UpdateAvailable), null).Code);
        Assert.Equal("SETUP-UPDATE-MISMATCH", AutomaticUpdatePolicy.Decide(Manifest, Plan(InstallState.UpdateAvailable), new PackageVersion(1, 5, 0, 0)).Code);
        Assert.Equal("SETUP-UPDATE-CONFLICT", AutomaticUpdatePolicy.Decide(Manifest, Plan(InstallState.PublisherConflict), Target).Code);
        Assert.Equal("SETUP-UPDATE-NOT-INSTALLED", AutomaticUpdatePolicy.Decide(Manifest, Plan(InstallState.NotInstalled), Target).Code);
        Assert.Equal("SETUP-UPDATE-NOT-NEWER", AutomaticUpdatePolicy.Decide(Manifest, Plan(InstallState.Current), Target).Code);
        // NewerInstalled is only checked for refusal here, not for a particular code.
        Assert.False(AutomaticUpdatePolicy.Decide(Manifest, Plan(InstallState.NewerInstalled), Target).Proceed);
    }

    [Fact]
    public void OnlyTheCleviThatAskedIsWaitedFor()
    {
        // This family name differs from the installed copy's only in letter case, so the first
        // check below passing shows the comparison ignores case.
        var asked = new ParentSnapshot(true, 9, "dramerel.app.ivy_ABC");

        Assert.True(AutomaticUpdatePolicy.CheckParent(asked, 9, Installed).Proceed);
        // This snapshot has its first flag false, no id and no family name, yet it proceeds
        // against expected id 9.
        Assert.True(AutomaticUpdatePolicy.CheckParent(new ParentSnapshot(false, 0, null), 9, Installed).Proceed);
        Assert.Equal("SETUP-UPDATE-NOT-INSTALLED", AutomaticUpdatePolicy.CheckParent(asked, 9, null).Code);
        // An expected id of 10 against the snapshot's 9 is refused as a parent mismatch.
        Assert.Equal("SETUP-UPDATE-PARENT", AutomaticUpdatePolicy.CheckParent(asked, 10, Installed).Code);
        Assert.Equal("SETUP-UPDATE-PARENT", AutomaticUpdatePolicy.CheckParent(asked with { PackageFamilyName = null }, 9, Installed).Code);
    }

    [Fact]
    public void TheTargetCountsAsInstalledOnlyWhenCurrent()
    {
        // The installed copy is moved to the target version, so the Current plan matches what is
        // expected.
        var current = new InstallPlan(InstallState.Current, Installed with { Version = Target }, []);

        Assert.True(AutomaticUpdatePolicy.IsInstalledAsExpected(current, Target));
        Assert.False(AutomaticUpdatePolicy.IsInstalledAsExpected(current, null));
        Assert.False(AutomaticUpdatePolicy.IsInstalledAsExpected(Plan(InstallState.UpdateAvailable), Target));
    }

    [Fact]
    public void EachRefusalExitsWithItsCode()
    {
        // Argument errors, payload and prepare failures, and other refusals map to three different
        // exit values.
        Assert.Equal(AutomaticUpdateExit.InvalidArguments, AutomaticUpdateExit.ForRefusal("SETUP-UPDATE-ARGS"));
        Assert.Equal(AutomaticUpdateExit.Failed, AutomaticUpdateExit.ForRefusal("SETUP-UPDATE-PAYLOAD"));
        Assert.Equal(AutomaticUpdateExit.Failed, AutomaticUpdateExit.ForRefusal("SETUP-UPDATE-PREPARE"));
        Assert.Equal(AutomaticUpdateExit.Refused, AutomaticUpdateExit.ForRefusal("SETUP-UPDATE-CONTAINER"));
    }
}
