namespace Jalvorio.Net.Interfaces.Enums;

/// <summary>
/// The last fatal error of the protocol engine.
/// </summary>
public enum ProtocolError
{
    /// <summary>
    /// IncompletePackageDetected is 1 and HeaderIdNotCorrect is 2; inserting a member shifts every
    /// later number.
    /// </summary>
    None = 0,
    Ok = None,
    IncompletePackageDetected,
    HeaderIdNotCorrect,
    VersionNotCorrect,
    DIdNotCorrect,
    DLocNotCorrect,
    TimeStampNotCorrect,
    LoginActionWrong,
    LoginPrioWrong,
    LoginDoQualWrong,
    LoginDiQualWrong,
    LoginRepeatInfoWrong,
    MilanixSize,
    MilanixMessageNumber,
    MilanixMessageSeverity,
    MilanixOperation,
    MilanixReferenceId,
    MilanixPosition,
    MilanixType,
    MilanixReadyRepeat,
    MilanixReadyTime,
    BlobHeaderNotAsPlanned
}
