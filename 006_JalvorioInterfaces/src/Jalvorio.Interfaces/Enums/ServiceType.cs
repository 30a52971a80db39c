namespace Jalvorio.Net.Interfaces.Enums;

/// <summary>
/// The type of services.
/// </summary>
public enum ServiceType
{
    /// <summary>
    /// The database service
    /// </summary>
    InternalDataStorage,

    /// <summary>
    /// The machine to machine (M2M) service
    /// </summary>
    ExternalService,

    /// <summary>
    /// Key Transmission service
    /// </summary>
    KeyTransmissionService,

    /// <summary>
    /// Private Key service
    /// </summary>
    PrivateKeyService,

    /// <summary>
    /// The machine-to-machine Location Trigger Service (M2MLT)
    /// </summary>
    M2MLocationTrigger
}
