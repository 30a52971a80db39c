namespace Jalvorio.Net.Service.Model;

/// <summary>
/// An entry of a settings drop-down: the text shown for a code page.
/// </summary>
public record EncodingValue(string Text, int Value);
