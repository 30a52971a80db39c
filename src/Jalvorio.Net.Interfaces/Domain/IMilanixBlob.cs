using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.Interfaces.Domain;

/// <summary>
/// One part of a blob sent in parts.
/// </summary>
public interface IMilanixBlob : IMilanixBase
{
    byte[]? Data { get; set; }

    /// <summary>
    /// Has no setter. SetLength changes it, and Data may be null.
    /// </summary>
    int Length { get; }

    BlobSequence Sequence { get; set; }

    void SetLength(int value);
}
