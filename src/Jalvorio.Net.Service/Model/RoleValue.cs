using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.Service.Model;

/// <summary>
/// An entry of a settings drop-down: the text shown for a role.
/// </summary>
public record RoleValue(string Text, Role Value);
