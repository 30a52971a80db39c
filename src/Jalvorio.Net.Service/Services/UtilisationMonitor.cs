using System.Diagnostics;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MvvmGen.Events;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Logic;
using Jalvorio.Net.Service.Event;
using Jalvorio.Net.Service.Interfaces;
using Jalvorio.Net.Service.Model;

namespace Jalvorio.Net.Service.Services;

/// <summary>
/// Background service that periodically samples the Jalvorio process and publishes
/// the current sample via <see cref="IEventAggregator"/> on <see cref="UpdateUtilisationEvent"/>.
/// The most recent <see cref="WindowSize"/> samples are kept in a rolling history,
/// which can be retrieved via <see cref="GetHistory"/> without polling.
/// </summary>
public sealed class UtilisationMonitor : BackgroundService, IUtilisationMonitor
{
    // --- Constants --------------------------------------------------------

    /// <summary>
    /// Number of samples retained. 240 samples at one sample every 0.5 s
    /// produces a 120-second (2-minute) history window.
    /// </summary>
    private const int WindowSize = 240;

    /// <summary>
    /// The history span is WindowSize × interval: 240 × 0.5 s = 120 s. Changing either one changes
    /// the span.
    /// </summary>
    private static readonly TimeSpan s_SampleInterval = TimeSpan.FromSeconds(0.5);

    // --- Fields -----------------------------------------------------------

    private readonly IInputQueue<IMilanixBase> m_InputQueue;
    private readonly IEventAggregator m_EventAggregator;
    private readonly ILogger<UtilisationMonitor> m_Logger;

    private readonly Process m_Process;
    private readonly List<DataItem> m_History;
    /// <summary>
    /// Guards m_History, which the sampling loop writes while GetHistory callers read it from other
    /// threads.
    /// </summary>
    private readonly Lock m_Lock;

    private TimeSpan m_LastCpuTime;
    private DateTime m_LastCpuSampleTime;

    // --- Constructor ------------------------------------------------------

    public UtilisationMonitor(IInputQueue<IMilanixBase> inputQueue,
                              IEventAggregator eventAggregator,
                              ILogger<UtilisationMonitor> logger)
    {
        m_InputQueue = inputQueue;
        m_EventAggregator = eventAggregator;
        m_Logger = logger;

        m_Process = Process.GetCurrentProcess();
        m_History = new List<DataItem>(WindowSize);
        m_Lock = new Lock();
    }

    // --- Public API -------------------------------------------------------

    /// <summary>
    /// Returns a snapshot copy of the current rolling history. Performs no
    /// sampling - that is done by <see cref="ExecuteAsync(CancellationToken)"/>.
    /// </summary>
    public IReadOnlyList<DataItem> GetHistory()
    {
        using (m_Lock.EnterScope())
        {
            // The copy is made under the lock, so the caller can enumerate it while sampling
            // continues.
            return m_History.ToArray();
        }
    }
       
    // --- ExecuteAsync -----------------------------------------------------

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        m_Logger.LogInformation("UtilisationMonitor is starting...");

        // Initialise CPU baseline before prefilling
        m_LastCpuTime = m_Process.TotalProcessorTime;
        // Gives the first Sample a baseline, so it measures CPU from here to the first tick rather
        // than since process start.
        m_LastCpuSampleTime = DateTime.UtcNow;
        // Fills the window with 240 zero samples ending now, so the history is full from the first
        // read.
        Prefill();

        using var timer = new PeriodicTimer(s_SampleInterval);

        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                Sample();
                m_EventAggregator.Publish(new UpdateUtilisationEvent());
            }
        }
        catch (OperationCanceledException)
        {
            // Normal shutdown - fall through to the log line below.
        }
        catch (Exception ex)
        {
            // Any other exception ends sampling for the rest of the run. The loop is not
            // restarted, and the history stays as it was.
            m_Logger.LogError(ex, "UtilisationMonitor sampling loop failed: {ex}", ex);
        }   
    
        m_Logger.LogInformation("UtilisationMonitor has stopped.");
    }

    // --- Overrides --------------------------------------------------------

    public override void Dispose()
    {
        m_Process.Dispose();
        base.Dispose();
    }

    // --- Sampling ---------------------------------------------------------

    private void Prefill()
    {
        DateTime now = DateTime.Now;

        using (m_Lock.EnterScope())
        {
            m_History.Clear();
            // Oldest first: i = 239 gives now − 119.5 s, and i = 0 gives now.
            for (int i = WindowSize - 1; i >= 0; i--)
            {
                m_History.Add(new DataItem(now.AddSeconds(-s_SampleInterval.TotalSeconds * i), 0, 0, 0));
            }
        }
    }

    private void Sample()
    {
        int count = m_InputQueue.Count;

        // The queue count is capped at 100 to share the 0–100 scale with the CPU percentage.
        // Arguments run left to right, so CPU is read, with its Refresh, before memory.
        DataItem latest = new DataItem(DateTime.Now,
                                            count > 100 ? 100 : count,
                                            SampleCpuLoad(),
                                            SampleMemoryScaled());

        using (m_Lock.EnterScope())
        {
            m_History.Add(latest);
            if (m_History.Count > WindowSize)
            {
                // Trims from the front, keeping the newest WindowSize samples; after the prefill
                // this removes one per tick.
                m_History.RemoveRange(0, m_History.Count - WindowSize);
            }
        }
    }

    private double SampleCpuLoad()
    {
        DateTime currentSampleTime = DateTime.UtcNow;
        // Refresh drops the Process object's cached values, so WorkingSet64 read afterwards is
        // current too.
        m_Process.Refresh();
        TimeSpan currentCpuTime = m_Process.TotalProcessorTime;

        double timeDiffMs = (currentSampleTime - m_LastCpuSampleTime).TotalMilliseconds;
        double cpuDiffMs = (currentCpuTime - m_LastCpuTime).TotalMilliseconds;

        m_LastCpuSampleTime = currentSampleTime;
        m_LastCpuTime = currentCpuTime;

        // Avoids dividing by zero when the clock did not advance or went back.
        if (timeDiffMs <= 0)
        {
            return 0;
        }

        // CPU time over wall time across all cores. Example: 200 ms CPU in 500 ms on 4 cores gives
        // 200 / 2000 × 100 = 10 %.
        double percent = (cpuDiffMs / (timeDiffMs * Environment.ProcessorCount)) * 100.0;

        return Math.Clamp(percent, 0, 100.0);
    }

    private double SampleMemoryScaled()
    {
        // Working set in units of 10 MiB: 157,286,400 bytes (150 MiB) gives 15.0.
        int scale = 10 * 1024 * 1024;

        return m_Process.WorkingSet64 / (double)scale;
    }
}
