namespace Jalvorio.Net.Interfaces.Enums;

/// <summary>
/// The telegram type, the first char of every header (valid: "LSREB").
/// </summary>
public enum HeaderId
{
    None = 0,
    Login = 'L',
    Data = 'S',
    Ready = 'R',
    Message = 'E',
    Blob = 'B',

    // login telegram: tested by HandleConfigQuery, written for the dummy logout (017)
    Query = Login,
    ClientData = Login,

    // data telegram: decoded by ReferenceState, built from DB rows, handled by HandleSend, direct addressing (017)
    Reference = Data,
    DataMessage = Data,
    Milanix = Data,
    Broadcast = Data,

    // blob part (015/MilanixBlob)
    BlockStream = Blob
}
