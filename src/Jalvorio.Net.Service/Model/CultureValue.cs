namespace Jalvorio.Net.Service.Model;

/// <summary>
/// An entry of a settings drop-down: the text shown for a language (two-letter code).
/// </summary>
public record CultureValue(string Text, string Value);
