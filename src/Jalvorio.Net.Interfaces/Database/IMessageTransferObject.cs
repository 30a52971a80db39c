using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.Interfaces.Database;

/// <summary>
/// A protocol message as stored, with the DId and DLoc of its service.
/// </summary>
public interface IMessageTransferObject
{
    string DId { get; set; }

    string DLoc { get; set; }

    int Id { get; set; }

    int Number { get; set; }

    MessageSeverity Severity { get; set; }

    string Text { get; set; }

    DateTime TimeStamp { get; set; }

    string Version { get; set; }
}
