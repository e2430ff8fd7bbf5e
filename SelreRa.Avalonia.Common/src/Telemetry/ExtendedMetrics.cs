using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SelreRa.Avalonia.Common.Telemetry;

/// <summary>
/// Figures the per-process poll can't see: what the GPU is doing, this process's
/// own memory and CPU, and the CPU speed limit the OS reports. The machine numbers
/// come from IOKit's accelerator record (<c>ioreg</c>) and <c>pmset -g therm</c>;
/// they are read only while <see cref="IncludeMachine"/> is set.
///
/// <para>Sampled once a second on a timer thread. A failed sample keeps the last
/// snapshot rather than throwing — the overlay must not be the thing that crashes.</para>
/// </summary>
public sealed class ExtendedMetrics : IDisposable
{
    /// <summary>
    /// Sizes are in MiB (bytes / 1048576); CPU is 0–100 across all cores.
    /// </summary>
    public readonly record struct Snapshot(
        double AppMemMb,        // our process's working set
        double AppMemPeakMb,    // peak working set since ResetPeak
        double AppCpuPct,       // this process, % of all cores
        bool GpuOk,
        double GpuPct,          // % busy
        double GpuMemMb,        // the GPU driver's in-use system memory
        int? SpeedLimitPct,     // CPU_Speed_Limit from pmset; null = not reported
        bool ThermalOk);        // pmset answered

    public bool IncludeMachine { get; set; }

    /// <summary>
    /// Guards the snapshot and the peak; the CPU baseline and the poll counter are touched only
    /// from the timer callback.
    /// </summary>
    private readonly object _gate = new();
    private Timer? _timer;
    private Snapshot _snap;
    private double _peak;

    public void Start()
    {
        if (_timer != null)
            return;

        // Clearing the baseline makes the first sample after Start report 0% CPU instead of a
        // delta across the stopped gap; zeroing the counter makes that sample read thermal.
        _lastCpu = TimeSpan.Zero;
        _lastTick = 0;
        _n = 0;
        // Period 1000 ms with no overlap guard: a sample that outlasts its second, such as a slow
        // ioreg run, can overlap the next one.
        _timer = new Timer(_ => Sample(), null, 0, 1000);
    }

    /// <summary>Start the working-set peak over; called when the overlay opens, so the number it shows is about this playback.</summary>
    public void ResetPeak()
    {
        // The next sample sets the peak to the current working set, so the peak never reads 0 for
        // longer than one poll.
        lock (_gate) _peak = 0;
    }

    public Snapshot Get()
    {
        lock (_gate)
            return _snap;
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
    }

    private int _n;

    private void Sample()
    {
        try
        {
            // Our own working set and CPU time.
            using Process self = Process.GetCurrentProcess();

            // Example: 314,572,800 bytes / 1048576 = 300 MiB.
            double mem = self.WorkingSet64 / 1048576.0;

            long now = Environment.TickCount64;
            TimeSpan cpu = self.TotalProcessorTime;
            double cpuPct = 0;
            // Example: 500 ms of CPU over a 1000 ms tick span on 4 cores is 500 / 4000 * 100 =
            // 12.5%.
            if (_lastTick != 0 && now > _lastTick)
                cpuPct = Math.Clamp((cpu - _lastCpu).TotalMilliseconds / ((now - _lastTick) * Environment.ProcessorCount) * 100, 0, 100);

            _lastCpu = cpu;
            _lastTick = now;

            Snapshot prev;
            lock (_gate) prev = _snap;

            bool gpuOk = false;
            double gpu = 0;
            double gpuMem = 0;
            // Thermal values carry over from the previous snapshot because pmset runs only every
            // fifth poll; GPU values start at zero and are not carried.
            bool thermOk = prev.ThermalOk;
            int? limit = prev.SpeedLimitPct;

            if (IncludeMachine)
            {
                // ioreg every poll; pmset every fifth, and the last thermal reading
                // holds between them.
                (double util, double mem)? g = ReadGpu();
                if (g.HasValue)
                {
                    gpuOk = true;
                    gpu = g.Value.util;
                    gpuMem = g.Value.mem;
                }

                // The counter only advances while machine readings are on, so the first enabled
                // poll always reads thermal.
                if (_n++ % 5 == 0)
                    (thermOk, limit) = ReadThermal();
            }

            lock (_gate)
            {
                // The peak only rises here; ResetPeak is the only thing that lowers it.
                if (mem > _peak)
                    _peak = mem;

                _snap = new Snapshot
                {
                    AppMemMb = mem,
                    AppMemPeakMb = _peak,
                    AppCpuPct = cpuPct,
                    GpuOk = gpuOk,
                    GpuPct = gpu,
                    GpuMemMb = gpuMem,
                    SpeedLimitPct = limit,
                    ThermalOk = thermOk
                };
            }
        }
        catch
        {
            // A failed read keeps the last snapshot. This runs on a timer thread, where
            // an escaped exception would take the whole process with it.
        }
    }

    // --- IOKit: the AGX accelerator's record ---
    //
    // `-c AGXAccelerator` selects the GPU driver's entry.

    private static readonly Regex Util = new("\"Device Utilization %\"=(\\d+)", RegexOptions.Compiled);
    private static readonly Regex Mem = new("\"In use system memory\"=(\\d+)", RegexOptions.Compiled);

    private static (double Util, double MemMb)? ReadGpu()
    {
        string? text = Run("/usr/sbin/ioreg", "-r -d 1 -w0 -c AGXAccelerator");
        if (text == null)
            return null;

        // Without a utilization match the whole GPU reading fails; missing memory alone only
        // reports 0 MiB.
        var u = Util.Match(text);
        if (!u.Success)
            return null;

        var m = Mem.Match(text);
        // A digit run too long for int throws in the thermal parse; that ends the sample in the
        // outer catch and keeps the last snapshot.
        return (double.Parse(u.Groups[1].Value, CultureInfo.InvariantCulture),
                m.Success ? double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) / 1048576.0 : 0);
    }

    // --- pmset: thermal ---
    //
    // `pmset -g therm` reports CPU_Speed_Limit — a percentage of the rated CPU clock
    // ceiling. 100 means unconstrained; below that, the CPU is being held back.

    private static readonly Regex Limit = new(@"CPU_Speed_Limit\s*=\s*(\d+)", RegexOptions.Compiled);

    private static (bool Ok, int? LimitPct) ReadThermal()
    {
        string? text = Run("/usr/bin/pmset", "-g therm");
        if (text == null)
            return (false, null);

        var m = Limit.Match(text);
        return (true, m.Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : (int?)null);
    }

    // --- process runner ---
    //
    // Synchronous; returns stdout, or null on any failure, timeout or non-zero exit.

    private TimeSpan _lastCpu;
    private long _lastTick;

    private static string? Run(string exe, string args)
    {
        try
        {
            var psi = new ProcessStartInfo(exe, args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using Process? p = Process.Start(psi);
            if (p == null)
                return null;

            // Stdout is read before waiting, so a child that fills the pipe cannot block its own
            // exit; stderr is redirected but never read.
            string text = p.StandardOutput.ReadToEnd();

            // The 2 s limit applies only after stdout reaches end of stream, so a child that keeps
            // its output open blocks this call until it closes.
            if (!p.WaitForExit(2000))
            {
                try { p.Kill(); } catch { }
                return null;
            }

            if (p.ExitCode != 0)
                return null;

            return text;
        }
        catch
        {
            return null;
        }
    }
}
