/*
 * Measures the CPU share and the combined working set of the current process, plus any processes
 * that match the names given at construction. The constructor stores a baseline CPU time and
 * timestamp. Each Sample call then divides the CPU time used since the previous call by the
 * elapsed wall time multiplied by the processor count, and stores new baselines. Companion
 * processes are tracked by PID: a PID seen for the first time adds its memory to the total, but
 * its CPU only counts from the next sample.
 */
using System.Diagnostics;

namespace WelroVex.Studio.Diagnostics;

/// <summary>
/// CPU en % (cap 100) et RAM en octets du processus courant, plus les processus compagnons
/// désignés par leur nom.
/// </summary>
public sealed class ProcessMetricsSampler
{
    private readonly string[] _extraProcessNames;
    private TimeSpan _lastStudioCpu;
    private readonly Dictionary<int, TimeSpan> _lastExtraCpu = new();
    private DateTime _lastSampleUtc = DateTime.MinValue;

    public ProcessMetricsSampler(params string[] extraProcessNames)
    {
        _extraProcessNames = extraProcessNames ?? [];
        var current = Process.GetCurrentProcess();
        _lastStudioCpu = current.TotalProcessorTime;
        _lastSampleUtc = DateTime.UtcNow;
    }

    /// <summary>(cpu% 0..100, RAM octets). Les deltas CPU sont calculés depuis l'échantillon
    /// précédent.</summary>
    public (double CpuPercent, long WorkingSetBytes) Sample()
    {
        var now = DateTime.UtcNow;
        // A 1 ms floor prevents division by zero when two samples land on the same clock reading.
        var wallMs = Math.Max(1, (now - _lastSampleUtc).TotalMilliseconds);
        var processors = Math.Max(1, Environment.ProcessorCount);
        double cpuMs = 0;
        long totalWs = 0;

        var current = Process.GetCurrentProcess();
        current.Refresh();
        var studioCpu = current.TotalProcessorTime;
        cpuMs += (studioCpu - _lastStudioCpu).TotalMilliseconds;
        _lastStudioCpu = studioCpu;
        totalWs += current.WorkingSet64;
        // Seeding the set with the current PID stops the studio process from being counted twice
        // if one of the names matches it. The set also skips a PID that matches more than one
        // name.
        var seen = new HashSet<int> { current.Id };

        foreach (var name in _extraProcessNames)
        {
            Process[] procs;
            // If the lookup for one name fails, only that name is skipped for this sample.
            try { procs = Process.GetProcessesByName(name); }
            catch { continue; }
            foreach (var p in procs)
            {
                try
                {
                    if (!seen.Add(p.Id)) continue;
                    p.Refresh();
                    totalWs += p.WorkingSet64;
                    var cpu = p.TotalProcessorTime;
                    // A PID with no stored baseline only records one here, so its lifetime CPU
                    // total is not counted as recent usage.
                    if (_lastExtraCpu.TryGetValue(p.Id, out var previous))
                    {
                        cpuMs += (cpu - previous).TotalMilliseconds;
                    }
                    _lastExtraCpu[p.Id] = cpu;
                }
                catch { }
                finally { try { p.Dispose(); } catch { } }
            }
        }

        // PIDs disparus : élaguer les compteurs.
        var stale = _lastExtraCpu.Keys.Where(id => !seen.Contains(id)).ToList();
        // Pruning removes the baselines of processes that have gone, so the dictionary does not
        // grow. A PID that is later reused starts again from a fresh baseline.
        foreach (var id in stale) _lastExtraCpu.Remove(id);

        _lastSampleUtc = now;
        // Example: 4 processors, 1000 ms elapsed and 2000 ms of CPU gives 2000 / (1000 × 4) × 100
        // = 50%. The clamp holds the result to 0..100.
        var cpuPercent = Math.Clamp(cpuMs / (wallMs * processors) * 100.0, 0, 100);
        return (cpuPercent, totalWs);
    }
}
