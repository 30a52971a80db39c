/*
 * Groups four settable retention periods, as TimeSpan values, for data, orders, services and M2M.
 */
namespace Jalvorio.Net.Interfaces.Configuration;

public interface IAgingConfiguration
{
    TimeSpan DataAging { get; set; }
    TimeSpan OrderAging { get; set; }
    TimeSpan ServiceAging { get; set; }
    TimeSpan M2mAging { get; set; }
}
