namespace Dramerel.App.Ivy.Services.Updates;

internal enum IvyUpdateHandoffKind
{
    Started,
    Progress,
    Failed,
}

/// <summary>
/// ProcessId defaults to 0 and Code to null, so a message may carry neither.
/// </summary>
internal readonly record struct IvyUpdateHandoffMessage(
    IvyUpdateHandoffKind Kind,
    int ProcessId = 0,
    string? Code = null);
