namespace Jalvorio.Net.Interfaces.Configuration;

/// <summary>
/// Declares no members of its own.
/// </summary>
public interface ILicenseConfiguration
{
}
