namespace Jalvorio.Net.Interfaces.Enums;

/// <summary>
/// The licence type; the order matters: licensed from Beta, permanent above Free.
/// </summary>
public enum LicenseType
{
    /// <summary>
    /// Compared by order, so moving or inserting a member changes which types count as licensed.
    /// </summary>
    Unknown,
    Dead,
    Demo,
    Trial,
    Beta,
    Free,
    Viewer,
    Full,
    Serial,
    Developer
}
