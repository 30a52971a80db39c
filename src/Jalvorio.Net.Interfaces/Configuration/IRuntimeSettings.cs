using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.Interfaces.Configuration;

/// <summary>
/// BlockedAdapter, IgnoreFailedLiVa, LiveStream, LocationTrigger and SyncDifference are read-only.
/// All the other settings can be changed.
/// </summary>
public interface IRuntimeSettings
{
    Authentication AuthenticationLevel { get; set; }

    string BlockedAdapter { get; }

    TimeSpan DataAging { get; set; }

    InternalDataStorage DataStorage { get; set; }

    bool IgnoreFailedLiVa { get; }

    string Language { get; set; }

    bool LiveStream { get; }

    string LocationTrigger { get; }

    string LogLevel { get; set; }

    TimeSpan M2mAging { get; set; }

    int NonUnicodeEncoding { get; set; }

    TimeSpan OrderAging { get; set; }

    Role Role { get; set; }

    TimeSpan ServiceAging { get; set; }

    int SyncDifference { get; }

    TimeSyncMode SyncMode { get; set; }
}
