namespace Jalvorio.Net.Interfaces.Enums;

/// <summary>
/// The telegram type, the first char of every header (valid: "LSREB").
/// </summary>
public enum HeaderId
{
    /// <summary>
    /// Zero is no valid header char. Aliases below share values, so a switch may name only one per
    /// group.
    /// </summary>
    None = 0,
    Login = 'L',
    Data = 'S',
    Ready = 'R',
    Message = 'E',
    Blob = 'B',

    // login telegram: tested by HandleConfigQuery, written for the dummy logout (MilanixPortal)
    Query = Login,
    ClientData = Login,

    // data telegram: decoded by ReferenceState, built from DB rows, handled by HandleSend, direct addressing (MilanixPortal)
    Reference = Data,
    DataMessage = Data,
    Milanix = Data,
    Broadcast = Data,

    // blob part (MilanixBlob)
    BlockStream = Blob
}
