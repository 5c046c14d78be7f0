namespace Dramerel.App.Ivy.Setup;

// The one action behind the main button. Resolved once at launch, not chosen by the user: everything
// else in the window is text and diagnostics.
internal enum SetupAction
{
    None,    // build/runtime mismatch: nothing runnable, only text
    Install, // any NotInstalled / UpdateAvailable -- first install and update are one operation
    /// <summary>
    /// Also covers a matching install whose process needs a restart, so Open can mean relaunch.
    /// </summary>
    Open,    // Current, or a same-binary install whose running process must be relaunched
    Retry,   // a failure: run the action again
    /// <summary>
    /// Carries no install action: Setup never downgrades or overrides another publisher.
    /// </summary>
    Recheck, // NewerInstalled / PublisherConflict: look again, no action of its own
}
