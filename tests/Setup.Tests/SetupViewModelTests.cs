/*
 * Tests how SetupViewModel turns a plan or a failure into what the window offers. Each install
 * state maps to one action, and an automatic-update failure offers a retry and the installed app.
 * Switching to a working state afterwards clears both.
 */
using Dramerel.App.Ivy.Setup.Installation;
using Dramerel.App.Ivy.Setup.Payload;

namespace Dramerel.App.Ivy.Setup.Tests;

public sealed class SetupViewModelTests
{
    private readonly SetupViewModel view = new();

    [Fact]
    public void EachPlanGetsItsAction()
    {
        var identity = new PackageIdentity("Dramerel.App.Ivy", "CN=Dramerel", new PackageVersion(1, 4, 0, 0), "x64");
        var manifest = new PayloadManifest(new PayloadPackage("Clevi.msix", 1, "00", identity), [], new PayloadItem("Setup.exe", 1, "00"));
        var changed = new List<string?>();
        // Records every property name raised, so the check after the loop can see that Headline
        // changed at least once.
        view.PropertyChanged += (_, args) => changed.Add(args.PropertyName);

        foreach (var (state, action) in new[]
        {
            (InstallState.NotInstalled, SetupAction.Install),
            (InstallState.UpdateAvailable, SetupAction.Install),
            (InstallState.Current, SetupAction.Open),
            (InstallState.NewerInstalled, SetupAction.Recheck),
            (InstallState.PublisherConflict, SetupAction.Recheck),
        })
        {
            // The installed copy is null and the other arguments stay fixed, so only the state
            // decides the action.
            view.ShowPlan(manifest, new InstallPlan(state, null, []), false, null);
            Assert.Equal(action, view.Action);
        }
        // MainWindow announces each new headline from this event.
        Assert.Contains(nameof(SetupViewModel.Headline), changed);
    }

    [Fact]
    public void AnAutomaticFailureOffersRetryAndTheInstalledApp()
    {
        view.ShowAutomaticFailure(SetupFailure.Automatic("SETUP-UPDATE-STILL-RUNNING"));

        Assert.Equal(SetupAction.Retry, view.Action);
        Assert.True(view.SecondaryOpensApp);
        // The failure's code appears in the body text.
        Assert.Contains("SETUP-UPDATE-STILL-RUNNING", view.Body);

        // Switching to the working state removes the action and turns off the secondary button's
        // role of opening the app.
        view.ShowWorking("Clevi를 업데이트하는 중", "", "업데이트 중", false);
        Assert.Equal(SetupAction.None, view.Action);
        Assert.False(view.SecondaryOpensApp);
    }
}
