using NLog;

namespace Jalvorio.Net.Service.Model;

/// <summary>
/// An entry of a settings drop-down: the text shown for a log level.
/// </summary>
public record LogLevelValue(string Text, LogLevel Value);
