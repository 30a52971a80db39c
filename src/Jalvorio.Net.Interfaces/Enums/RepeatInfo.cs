namespace Jalvorio.Net.Interfaces.Enums;

public enum RepeatInfo
{
    /// <summary>
    /// Zero, the default: all kept data is skipped.
    /// </summary>
    Nothing,
    OutStanding,
    SincePointInTime,

    // ReadyLogic.SetState: skip all kept data, continue with the outstanding, restart since a time
    No = Nothing,
    AllFlagged = Nothing,
    JustDelivered = OutStanding,
    SingleData = OutStanding,
    SinceCorruptedData = SincePointInTime
}
