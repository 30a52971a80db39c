namespace Jalvorio.Net.Interfaces.Enums;

/// <summary>
/// The reference of a data telegram (valid: ReferenceIds.ValidIDs "0123459RXCVLMK").
/// </summary>
public enum ReferenceId
{
    /// <summary>
    /// The values are the raw reference chars. Aliases share them, so ToString of '5' may print
    /// OrderNumber, Appli or Pkw, and a switch may name only one per char.
    /// </summary>
    Zero = '0',
    One = '1',
    Two = '2',
    Three = '3',
    Four = '4',
    Five = '5',
    Nine = '9',
    Default = 'R',
    Big_X = 'X',
    Big_C = 'C',
    Big_V = 'V',
    Big_L = 'L',
    Big_M = 'M',
    Big_K = 'K',

    // reference fields, by the columns TurboDBDataAdapter queries
    Kba = One,
    KbaNumber = One,
    CustomerNumber = Two,
    LicensePlate = Three,
    LicenseNumber = Three,
    Fgst = Four,
    IdentificationNumber = Four,
    Identification = Four,
    OrderNumber = Five,
    OrderNr = Five,
    Msgnr = Big_M,
    ExternalNumber = Big_M,
    AfterSalesMasterData = Big_M,
    Reference = Big_K,

    // DMS order (A.1.5) and vehicle (A.1.6) records of customer services; Pkw: the position is part of the key
    ReferenceOrders = Five,
    Appli = Five,
    Pkw = Five,
    ReferenceVehicles = Four,
    Appli2 = Four,

    // services of Jalvorio itself; chars chosen among the unnamed ones (V as in LoginAction.Query2)
    QueryConfig = Big_C,
    QueryActive = Big_V,
    Stream = Big_L,
    Echo = Nine,

    // key and licence data; each is checked only inside its own special service's handler
    PrivateKeySeed = Big_X,
    PublicKey = Big_X,
    SignatureKeyKommandieTrigger = Big_X,
    DId = Big_X,

    // another reference set (DatabaseLogic) with no char in ValidIDs: never decoded
    Remark = 0x100,
    /// <summary>
    /// These follow as 0x101, 0x102 and so on, above every char, so they never equal a decoded
    /// reference.
    /// </summary>
    Rfc1867,
    OperatingHours,
    EngineRpm,
    Rfid,
    TachographIdent,
    CustomerNumber2,
    Mac,
    GnssPosition,
    DataMessageBinary,
    DataMessageAscii,
    File
}
