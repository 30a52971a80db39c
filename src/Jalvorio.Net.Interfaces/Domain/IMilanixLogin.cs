using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.Interfaces.Domain;

public interface IMilanixLogin : IMilanixBase
{
    /// <summary>
    /// A Query action skips the quality and repeat checks, because a config query needs none of
    /// them.
    /// </summary>
    LoginAction Action { get; set; }

    string CodePage { get; set; }

    string Info { get; set; }

    InputQuality InputQuality { get; set; }

    string LicenseKey { get; set; }

    OutputQuality OutputQuality { get; set; }

    int Prio { get; set; }

    /// <summary>
    /// Which kept data the service wants resent; see RepeatInfo.
    /// </summary>
    RepeatInfo Repeat { get; set; }

    DateTime SincePointInTime { get; set; }
}
