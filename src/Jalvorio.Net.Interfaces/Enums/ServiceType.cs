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
    M2MLocationTrigger,

    /// <summary>
    /// Not known yet (before the login)
    /// </summary>
    NotAssigned,

    // no socket, always ready to receive
    Internal = InternalDataStorage,
    /// <summary>
    /// Every alias here is zero, which is also the value of an unset ServiceType.
    /// </summary>
    core = InternalDataStorage,
    Controller = InternalDataStorage,
    Basestation = InternalDataStorage,
    FilenameOnly = InternalDataStorage,

    // ordinary TCP service (ServiceExtensions.GetServiceType's default)
    CustomerService = ExternalService,
    /// <summary>
    /// All of these are one ExternalService value, so a test by value cannot tell them apart.
    /// </summary>
    EndUser = ExternalService,
    TcpSocket = ExternalService,
    locationcsv = ExternalService,
    locationxml = ExternalService,

    // NETMNKTM2M, NETMNPRKEY, NETMNLOCTR (ServiceExtensions, HandleSend)
    M2MKeyTransmission = KeyTransmissionService,
    encryptionkey = KeyTransmissionService,
    PrivateKey = PrivateKeyService,
    signaturekey = PrivateKeyService,
    LocationTrigger = M2MLocationTrigger,
    signaturekeykommandie = M2MLocationTrigger,

    /// <summary>
    /// Management equals NotAssigned, so a test for a type not yet known also matches it.
    /// </summary>
    Management = NotAssigned
}
