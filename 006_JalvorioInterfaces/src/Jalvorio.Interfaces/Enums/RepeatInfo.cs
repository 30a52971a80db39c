namespace Jalvorio.Net.Interfaces.Enums;

public enum RepeatInfo
{
    Nothing,
    OutStanding,
    SincePointInTime
}
