using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.Interfaces.Database;

/// <summary>
/// A data record as stored and sent.
/// </summary>
public interface IDataTransferObject
{
    byte[] BlobData { get; set; }

    string CustomerNumber { get; set; }

    string Data { get; set; }

    /// <summary>
    /// Set separately from Data and BlobData, so whoever fills the record keeps the length in step.
    /// </summary>
    int DataLength { get; set; }

    DataType DataType { get; set; }

    string DId { get; set; }

    string DLoc { get; set; }

    int Id { get; set; }

    Operation Operation { get; set; }

    string OrderNumber { get; set; }

    int Position { get; set; }

    /// <summary>
    /// Unlike the header, this has no ReferenceValue. The value sits in one of the reference
    /// fields.
    /// </summary>
    ReferenceId ReferenceId { get; set; }

    string Result { get; set; }

    DateTime TimeStamp { get; set; }

    string TypeId { get; set; }

    string VehicleIdentification { get; set; }

    string VehicleKba { get; set; }

    string VehicleRegistration { get; set; }

    string Version { get; set; }
}
