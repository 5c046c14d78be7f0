namespace Dramerel.App.Ivy.Setup;

// The exit mapping of an automatic-update Setup process: the `System.Environment.Exit` codes Setup
// reserves for its own outcome, so the managing app can tell a concrete failure apart. They are
// implementation-internal constants; move them in both binaries together or Setup and the manager disagree.
//
// `Updated` (0) means Setup completed the update and launched the new Ivy; it is Setup's normal
// success return. A blocked, cancelled, or failed update reports one of the other codes.
internal static class AutomaticUpdateExit
{
    /// <summary>
    /// Zero is Setup's only success value; every blocked, cancelled or failed outcome must map to a
    /// nonzero code so the manager never mistakes one for a finished update.
    /// </summary>
    internal const int Updated = 0;          // success — the update finished and the new Ivy is launching
    internal const int InvalidArguments = 4; // malformed arguments or state: environment/contract bug
    internal const int Refused = 5;          // blocked: retry next launch
    internal const int Cancelled = 6;        // cancelled before handoff: a clean no-op
    /// <summary>
    /// Only reachable after handoff, unlike Cancelled, which is always before it.
    /// </summary>
    internal const int AppLost = 7;          // the launching app is gone after handoff
    internal const int Failed = 8;           // anything else — package removal, install failure, or an internal error
    /// <summary>
    /// Sits apart from 4 to 8, so a broken output relay stays distinct from any outcome Setup
    /// itself decided.
    /// </summary>
    internal const int RelayFailed = 21;     // the process started with captured output but its handles
                                             // broke before the final outcome

    // The exit code of a run that sent FAIL with this code before the window showed.
    internal static int ForRefusal(string code) => code switch
    {
        "SETUP-UPDATE-ARGS" => InvalidArguments,
        "SETUP-UPDATE-PAYLOAD" or "SETUP-UPDATE-PREPARE" => Failed,
        _ => Refused,
    };
}
