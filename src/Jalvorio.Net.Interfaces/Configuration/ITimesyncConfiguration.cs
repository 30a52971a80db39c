/*
 * Pairs a settable sync mode with a SyncDifference that callers can only read.
 */
using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.Interfaces.Configuration;

public interface ITimesyncConfiguration
{
    TimeSyncMode SyncMode { get; set; }

    TimeSpan SyncDifference { get; }
}
