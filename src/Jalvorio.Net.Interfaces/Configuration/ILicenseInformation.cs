namespace Jalvorio.Net.Interfaces.Configuration;

public interface ILicenseInformation
{
    /// <summary>
    /// Read-only flags that only the implementing type can set.
    /// </summary>
    bool IsLicensed { get; }

    bool IsLiveStream { get; }
}
