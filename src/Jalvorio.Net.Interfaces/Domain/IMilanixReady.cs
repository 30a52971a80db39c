using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.Interfaces.Domain;

public interface IMilanixReady : IMilanixBase
{
    /// <summary>
    /// Which kept data the service wants next; see RepeatInfo.
    /// </summary>
    RepeatInfo Repeat { get; set; }

    DateTime SincePointInTime { get; set; }
}
