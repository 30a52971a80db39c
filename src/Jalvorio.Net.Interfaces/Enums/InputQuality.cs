namespace Jalvorio.Net.Interfaces.Enums;

/// <summary>
/// The input quality of a login (a digit 0..3).
/// </summary>
public enum InputQuality
{
    /// <summary>
    /// Only zero is named; qualities 1..3 arrive as plain casts.
    /// </summary>
    QualityNotDefined = 0
}
