/*
 * Holds one message: an id, a timestamp, a message number, a severity, the text, and DId/DLoc and
 * version strings, all starting empty.
 */
using Jalvorio.Net.Interfaces.Database;
using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.DataTransferObjects;

internal class MessageTransferObject : IMessageTransferObject
{
	public int Id { get; set; }

	public DateTime TimeStamp { get; set; }

	public int Number { get; set; }

	public MessageSeverity Severity { get; set; }

	public string Version { get; set; } = string.Empty;

	public string DId { get; set; } = string.Empty;

	public string DLoc { get; set; } = string.Empty;

	public string Text { get; set; } = string.Empty;
}
