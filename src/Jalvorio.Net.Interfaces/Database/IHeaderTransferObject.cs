using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.Interfaces.Database;

/// <summary>
/// A stored header: which data record goes to which receiver.
/// </summary>
public interface IHeaderTransferObject
{
    string CustomerNumber { get; set; }

    /// <summary>
    /// The Id of the stored data record that this header sends. Id is the header's own key.
    /// </summary>
    int DataId { get; set; }

    string DId { get; set; }

    /// <summary>
    /// DIdReceiver and DLocReceiver name the receiving service and are kept apart from DId and
    /// DLoc.
    /// </summary>
    string DIdReceiver { get; set; }

    string DLoc { get; set; }

    string DLocReceiver { get; set; }

    int Id { get; set; }

    int MinPrio { get; set; }

    Operation Operation { get; set; }

    string OrderNumber { get; set; }

    int Position { get; set; }

    bool QueryFlag { get; set; }

    ReferenceId ReferenceId { get; set; }

    /// <summary>
    /// The field that <see cref="ReferenceId"/> selects.
    /// </summary>
    string ReferenceValue { get; }

    DateTime TimeStamp { get; set; }

    string TypeId { get; set; }

    string VehicleIdentification { get; set; }

    string VehicleKba { get; set; }

    string VehicleRegistration { get; set; }

    string Version { get; set; }
}
