namespace Jalvorio.Net.Interfaces.Enums;

/// <summary>
/// The output quality of a login (a digit 0..2).
/// </summary>
public enum OutputQuality
{
    /// <summary>
    /// Only zero is named; qualities 1 and 2 arrive as plain casts.
    /// </summary>
    QualityNotDefined = 0
}
