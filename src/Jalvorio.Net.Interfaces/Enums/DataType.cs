namespace Jalvorio.Net.Interfaces.Enums;

/// <summary>
/// The type of the data in a data telegram.
/// </summary>
public enum DataType
{
    // text; old text rows are converted to 'D' (TurboDBDataAdapter.UpdateData)
    Data = 'D',

    // blob sent in parts; old blob rows are converted to 'F' (TurboDBDataAdapter.UpgradeSchema)
    Blob = 'F',

    Text = Data,
    String = Data,
    CompleteRun = Data,
    Cleartext = Data,

    BlobBegin = Blob,
    BlobEnd = Blob,
    BlobMessage = Blob,
    ConfigQuery = Blob,

    // no char for these in the tree
    Message = 0x100,
    /// <summary>
    /// These follow 0x100 as 0x101 and 0x102, above every char used here, so they never equal D or
    /// F.
    /// </summary>
    ZLib,
    B64V2
}
