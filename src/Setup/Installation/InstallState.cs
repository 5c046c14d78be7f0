namespace Dramerel.App.Ivy.Setup.Installation;

// Install store only. Running-app and package conflicts are separate states the action still has to
// rule out before it says "Install".
internal enum InstallState
{
    /// <summary>
    /// Describes the install store only; running-app and package conflicts still need checking
    /// before offering Install.
    /// </summary>
    NotInstalled,      // no Ivy package for this user
    UpdateAvailable,   // older package registered: the main button updates it in place
    Current,           // this exact package is registered
    /// <summary>
    /// Any higher registered version lands here rather than UpdateAvailable, so Setup never offers
    /// a downgrade.
    /// </summary>
    NewerInstalled,    // a higher version is registered: Setup never downgrades, and says so in plain words
    PublisherConflict  // the package is registered by another publisher: stop, not a network fault
}
