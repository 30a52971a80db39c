namespace Jalvorio.Net.Interfaces.Enums;

/// <summary>
/// The sequence char of a blob part; no file fixes the chars.
/// </summary>
public enum BlobSequence
{
    /// <summary>
    /// The values are the raw chars, so casting a received char gives the member.
    /// </summary>
    More = 'M',
    Last = 'L',

    // ends the assembly in MilanixPortal
    End = Last
}
