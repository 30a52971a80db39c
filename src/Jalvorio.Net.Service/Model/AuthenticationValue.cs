namespace Jalvorio.Net.Service.Model;

/// <summary>
/// An entry of a settings drop-down: the text shown for a login level.
/// </summary>
public record AuthenticationValue(string Text, global::Jalvorio.Net.Interfaces.Enums.Authentication Value);
