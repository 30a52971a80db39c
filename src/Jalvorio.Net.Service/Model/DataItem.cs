namespace Jalvorio.Net.Service.Model;

/// <summary>
/// One sample of UtilisationMonitor: input queue length, CPU in percent, working set in units of 10 MiB.
/// </summary>
public record DataItem(DateTime Time, double Count, double Cpu, double MemoryMb);
