namespace Jalvorio.Net.Interfaces.Enums;

/// <summary>
/// Which keys are present.
/// </summary>
public enum KeySecurity
{
    /// <summary>
    /// Zero, the default, means not secured: no key is present.
    /// </summary>
    NoClientKey,
    NoCompanyKey,
    AllValid,

    // DataEngine.ValidateKeys: none, private key only, private and M2M public key
    NotSecured = NoClientKey,
    JalvorioIsKeySecure = NoCompanyKey,
    M2MIsKeySecure = AllValid
}
