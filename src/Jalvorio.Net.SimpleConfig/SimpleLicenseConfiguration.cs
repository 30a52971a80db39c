/*
 * Plain mutable holder for license data; both keys start as empty strings, not null.
 */
using Jalvorio.Net.Interfaces.Configuration;

namespace Jalvorio.Net.SimpleConfig;

public class SimpleLicenseConfiguration : ILicenseConfiguration
{
  public bool Allow30MinutesLicense { get; set; }
  public string ActivationKey { get; set; } = string.Empty;
  public string ComputerKey { get; set; } = string.Empty;
}
