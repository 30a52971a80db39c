using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.Service.Model;

/// <summary>
/// An entry of a settings drop-down: the text shown for a time sync mode.
/// </summary>
public record TimeSyncModeValue(string Text, TimeSyncMode Value);
