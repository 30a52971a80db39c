namespace Jalvorio.Net.Interfaces.Enums;

/// <summary>
/// The state shown on the status page.
/// </summary>
public enum JalvorioState
{
    Ok,
    CheckDatabase,
    RebuildDatabase,
    UpgradeDatabase,
    Cleanup,
    Warning,
    Error,
    Disabled,

    // DataEngine.OpenDataBase's steps; Connecting is its last state, the engine runs
    OpenDatabase = CheckDatabase,
    CleanUpDatabase = Cleanup,
    /// <summary>
    /// Connecting equals Ok, so a running engine shows as Ok.
    /// </summary>
    Connecting = Ok
}
