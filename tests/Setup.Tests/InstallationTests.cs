/*
 * Tests the installation building blocks. InstallPlanner picks a state from the payload's identity
 * and the installed copies, and PackageVersion parses and orders versions. SetupFailure maps codes
 * to messages, and SetupDeploymentLock admits one holder at a time. The planner cases vary only
 * the publisher, minor version and name of copies made by Copy, against a payload at 1.4.0.0.
 */
using Dramerel.App.Ivy.Setup.Installation;

namespace Dramerel.App.Ivy.Setup.Tests;

public sealed class InstallationTests
{
    private static readonly PackageIdentity Payload = new("Dramerel.App.Ivy", "CN=Dramerel", new PackageVersion(1, 4, 0, 0), "x64");

    /// <summary>
    /// Builds an installed copy at version 1.minor.0.0, with a family name derived from its name.
    /// </summary>
    private static InstalledPackage Copy(string publisher, ushort minor, string name = "Dramerel.App.Ivy") =>
        new(name, publisher, new PackageVersion(1, minor, 0, 0), "x64", name + "_family", false);

    private static InstallState Plan(params InstalledPackage[] installed) => InstallPlanner.Plan(Payload, installed).State;

    [Fact]
    public void PlannerComparesTheHighestOwnCopyAndLetsAnotherPublisherBlockOnlyChanges()
    {
        // Another publisher's copy at 1.9 leads to a conflict when nothing or an older own copy is
        // installed, but not when an own copy is current. Own copies at 1.3 and 1.5 give
        // NewerInstalled, so the highest own copy is the one compared.
        var other = Copy("CN=Other", 9);

        Assert.Equal(InstallState.NotInstalled, Plan());
        Assert.Equal(InstallState.PublisherConflict, Plan(other));
        Assert.Equal(InstallState.PublisherConflict, Plan(Copy("CN=Dramerel", 3), other));
        Assert.Equal(InstallState.Current, Plan(Copy("CN=Dramerel", 4), other));
        Assert.Equal(InstallState.NewerInstalled, Plan(Copy("CN=Dramerel", 3), Copy("CN=Dramerel", 5)));
        // Names match regardless of case; publishers only exactly.
        Assert.Equal(InstallState.UpdateAvailable, Plan(Copy("CN=Dramerel", 3, "dramerel.app.ivy")));
        Assert.Equal(InstallState.PublisherConflict, Plan(Copy("cn=dramerel", 3)));
    }

    [Fact]
    public void PackageVersionTakesFourPartsAndOrdersPartByPart()
    {
        Assert.True(PackageVersion.TryParse("1.2.0.65535", out var version));
        Assert.Equal(new PackageVersion(1, 2, 0, 65535), version);
        // Null, the wrong number of parts, a part above 65535, an empty part, a sign and leading
        // whitespace all fail and leave the default value.
        foreach (var text in new[] { null, "1.2.3", "1.2.3.4.5", "1.2.3.65536", "1..2.3", "+1.2.3.4", " 1.2.3.4" })
        {
            Assert.False(PackageVersion.TryParse(text, out version));
            Assert.Equal(default, version);
        }
        // Parts compare as numbers, left to right: 10 beats 9 in the second part even though every
        // later part is lower.
        Assert.True(new PackageVersion(1, 10, 0, 0) > new PackageVersion(1, 9, 9, 9));
        Assert.True(new PackageVersion(1, 2, 3, 4) < new PackageVersion(1, 2, 3, 5));
    }

    [Fact]
    public void FailureTextsFollowTheirCodes()
    {
        // unchecked lets a hex value above int.MaxValue be written as the negative int that
        // FromDeployment takes.
        var running = SetupFailure.FromDeployment(unchecked((int)0x80073D02));

        Assert.Equal("0x80073D02", running.Code);
        Assert.Contains("실행 중", running.UserMessage);
        Assert.Equal(SetupFailure.PayloadMessage, SetupFailure.FromDeployment(unchecked((int)0x80073CF0)).UserMessage);
        Assert.StartsWith("Clevi를 설치하지 못했습니다", SetupFailure.FromDeployment(5).UserMessage);
        Assert.StartsWith("Clevi를 업데이트하지 못했습니다", SetupFailure.Automatic("SETUP-UPDATE-PARENT").UserMessage);
        Assert.Contains("설치되어 있지 않습니다", SetupFailure.Automatic("SETUP-UPDATE-NOT-INSTALLED").UserMessage);
        // -2147467259 is the int form of 0x80004005, so a negative value prints as its unsigned
        // 32-bit pattern; 5 shows the padding to eight hex digits.
        Assert.Equal("0x80004005", SetupFailure.FormatHResult(-2147467259));
        Assert.Equal("0x00000005", SetupFailure.FormatHResult(5));
    }

    [Fact]
    public void DeploymentLockRefusesASecondHolderUntilReleased()
    {
        // The first holder stays alive across the next check, and disposing it is what lets the
        // second attempt succeed.
        var first = SetupDeploymentLock.TryAcquire();
        Assert.NotNull(first);

        Assert.False(AnotherThreadGetsTheLock());
        first.Dispose();
        Assert.True(AnotherThreadGetsTheLock());
    }

    // A mutex lets its own thread in again, so the second holder asks, and lets go, on a thread of its own.
    private static bool AnotherThreadGetsTheLock()
    {
        // Written by the worker and read only after Join, which makes the write visible to this
        // thread.
        var got = false;
        var thread = new Thread(() =>
        {
            using var held = SetupDeploymentLock.TryAcquire();
            got = held is not null;
        });
        thread.Start();
        thread.Join();
        return got;
    }
}
