using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.Interfaces.Domain;

public interface IMilanixData : IMilanixBase
{
    byte[]? BlobData { get; set; }

    string? Data { get; set; }

    DataType DataType { get; set; }

    /// <summary>
    /// Has no setter. SetLength changes it, and Data and BlobData may be null.
    /// </summary>
    int Length { get; }

    Operation Operation { get; set; }

    int Position { get; set; }

    IMilanixReference Reference { get; }

    string Result { get; set; }

    void SetLength(int value);
}
