namespace Jalvorio.Net.Interfaces.Enums;

/// <summary>
/// The database in use; no member is named in the tree.
/// </summary>
public enum DataBaseType
{
}
