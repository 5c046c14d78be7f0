namespace Dramerel.App.Ivy.Setup.Update;

// The state of a launching app at an automatic-update handoff.
internal enum HandoffDecision
{
    /// <summary>
    /// Go alone lets the handoff proceed; Cancel and Lost stop it at different points.
    /// </summary>
    Go,
    Cancel,
    Lost
}
