using System.Runtime.InteropServices;

namespace SelreRa.Avalonia.Common.Telemetry;

/// <summary>
/// CPU %, memory used %, the kernel's memory-pressure level, and this process's
/// disk read MB/s. Sampled once a second on a timer thread — every call is a mach
/// trap, a sysctl or <c>proc_pid_rusage</c>, never a process spawn. Off macOS every
/// reading stays not-ok.
///
/// <para>CPU comes from <c>host_statistics(HOST_CPU_LOAD_INFO)</c> tick deltas,
/// memory from <c>kern.memorystatus_level</c> (percent available) and
/// <c>kern.memorystatus_vm_pressure_level</c>, disk from the process's cumulative
/// bytes read.</para>
/// </summary>
public sealed class SystemMetrics : IDisposable
{
    /// <summary>
    /// At one sample a second, each history covers the last 48 seconds, oldest first.
    /// </summary>
    public const int History = 48; // seconds kept for sparklines

    /// <summary>
    /// One coherent sample: the values and copies of the histories, taken under one
    /// lock, so a reader never pairs readings from different polls.
    /// </summary>
    public readonly struct Snapshot
    {
        public readonly double CpuPct;
        public readonly double MemPct;
        public readonly double DiskMBps;
        public readonly bool CpuOk;
        public readonly bool MemOk;
        public readonly bool DiskOk;
        public readonly int MemPressure;
        public readonly double[] CpuHist;
        public readonly double[] MemHist;
        public readonly double[] DiskHist;

        public Snapshot(double cpu, bool cpuOk, double mem, bool memOk, int memPressure, double disk, bool diskOk,
                        double[] ch, double[] mh, double[] dh)
        {
            CpuPct = cpu; CpuOk = cpuOk; MemPct = mem; MemOk = memOk; MemPressure = memPressure;
            DiskMBps = disk; DiskOk = diskOk; CpuHist = ch; MemHist = mh; DiskHist = dh;
        }
    }

    private readonly object _gate = new();
    private double _cpu, _mem, _disk;
    private bool _cpuOk, _memOk, _diskOk;
    private int _memPressure;
    private readonly double[] _cpuH = new double[History];
    private readonly double[] _memH = new double[History];
    private readonly double[] _diskH = new double[History];
    private Timer? _timer;

    public void Start()
    {
        if (_timer != null)
            return;

        _timer = new Timer(_ => Sample(), null, 0, 1000);
    }

    /// <summary>The whole current sample, taken atomically (one lock).</summary>
    public Snapshot Get()
    {
        // The histories are cloned under the lock, so the caller owns arrays the timer will not
        // shift while it draws.
        lock (_gate)
            return new Snapshot(_cpu, _cpuOk, _mem, _memOk, _memPressure, _disk, _diskOk,
                (double[])_cpuH.Clone(), (double[])_memH.Clone(), (double[])_diskH.Clone());
    }

    // --- Sampling ---

    private void Sample()
    {
        double cpu = 0, mem = 0, disk = 0;
        bool cpuOk = false, memOk = false, diskOk = false;
        int pressure = 0;

        // Off macOS every flag stays false and zeros are pushed, so the histories still advance
        // each second.
        if (OperatingSystem.IsMacOS())
        {
            try
            {
                (cpu, cpuOk) = SampleCpu();
            }
            catch
            {
                // Each reading fails on its own, so a failed CPU call still lets memory and disk
                // publish.
                cpuOk = false;
            }

            try
            {
                (mem, memOk, pressure) = SampleMem();
            }
            catch
            {
                memOk = false;
                pressure = 0;
            }

            try
            {
                (disk, diskOk) = SampleDisk();
            }
            catch
            {
                diskOk = false;
            }
        }

        // One publish: all fields, then one history push per stream — the
        // sparklines shift together or not at all.
        lock (_gate)
        {
            _cpu = cpu; _cpuOk = cpuOk;
            _mem = mem; _memOk = memOk; _memPressure = pressure;
            _disk = disk; _diskOk = diskOk;
            // A not-ok reading pushes 0, so a gap shows as a drop to zero rather than a repeated
            // value.
            Push(_cpuH, cpuOk ? cpu : 0);
            Push(_memH, memOk ? mem : 0);
            Push(_diskH, diskOk ? disk : 0);
        }
    }

    private static void Push(double[] h, double v)
    {
        // Shifting left by one drops the oldest sample at index 0; the newest always lands in the
        // last slot.
        Array.Copy(h, 1, h, 0, h.Length - 1);
        h[^1] = v;
    }

    // --- CPU: ticks, as a ratio of deltas ---

    // HOST_CPU_LOAD_INFO = 3: user/system/idle/nice tick counters. The first poll
    // only seeds the baseline.

    private ulong _cUser, _cSys, _cIdle, _cNice;
    /// <summary>
    /// Seeding is only touched from the timer callback; the first call records the counters and
    /// reports not-ok.
    /// </summary>
    private bool _cpuSeeded;

    private (double v, bool ok) SampleCpu()
    {
        host_cpu_load_info info = new();
        int count = 4; // HOST_CPU_LOAD_INFO_COUNT
        if (host_statistics(mach_host_self(), 3, ref info, ref count) != 0)
            return (0, false);

        // The kernel counters are 32-bit; a wrap between polls makes the unsigned subtraction
        // below give a huge delta instead of a negative one.
        ulong u = info.user, s = info.system, i = info.idle, n = info.nice;

        if (!_cpuSeeded)
        {
            _cUser = u;
            _cSys = s;
            _cIdle = i;
            _cNice = n;
            _cpuSeeded = true;
            return (0, false);
        }

        // Deltas are formed in unsigned arithmetic and then widened to double.
        double du = u - _cUser, ds = s - _cSys, di = i - _cIdle, dn = n - _cNice;

        // Too few ticks since the baseline to mean anything: keep the previous
        // reading and the old baseline, so the next window is longer.
        if (du + ds + di + dn < Math.Max(1, Environment.ProcessorCount) * 30)
            return (_cpu, _cpuOk);

        _cUser = u;
        _cSys = s;
        _cIdle = i;
        _cNice = n;

        // Nice time counts as busy; only idle ticks are idle.
        double busy = du + ds + dn, total = busy + di;
        if (total <= 0)
            return (0, false);

        return (Clamp01(busy / total) * 100, true);
    }

    // --- Memory: used %, from the kernel's available level, plus the pressure level ---

    private (double v, bool ok, int pressure) SampleMem()
    {
        int level = 0;
        if (!SysctlInt("kern.memorystatus_level", ref level))
            return (0, false, 0);

        // The sysctl gives percent available; 30 available means 70 used, clamped to 0–100.
        double used = 100 - level;
        if (used < 0)
            used = 0;
        else if (used > 100)
            used = 100;

        int pressure = 0;
        // If the pressure read fails the level stays 0 while memory is still reported ok.
        SysctlInt("kern.memorystatus_vm_pressure_level", ref pressure);
        return (used, true, pressure);
    }

    // --- Disk: this process's rate, in MB/s ---
    //
    // proc_pid_rusage V4 exposes cumulative bytes read/written for the calling
    // process.

    private ulong _lastRead;
    private long _lastDiskTicks;
    private bool _diskSeeded;

    private (double v, bool ok) SampleDisk()
    {
        rusage_info_v4 ri = new();
        if (proc_pid_rusage(getpid(), 4, ref ri) != 0)
            return (0, false);

        long nowTicks = Environment.TickCount64;
        ulong read = ri.ri_diskio_bytesread;

        // The first call only records the byte count and time; a rate needs two samples.
        if (!_diskSeeded)
        {
            _lastRead = read;
            _lastDiskTicks = nowTicks;
            _diskSeeded = true;
            return (0, false);
        }

        double elapsed = (nowTicks - _lastDiskTicks) / 1000.0;
        // If the cumulative count goes down, the delta is taken as 0 rather than wrapping.
        double mb = (ulong)(read >= _lastRead ? (long)(read - _lastRead) : 0);

        _lastRead = read;
        _lastDiskTicks = nowTicks;

        // The baseline still moves forward on a zero interval, so the next poll measures from now.
        if (elapsed <= 0)
            return (0, false);

        // Example: 5,242,880 bytes over 2.0 s is 2.5 MiB/s.
        return (mb / elapsed / 1048576.0, true);
    }

    private static double Clamp01(double x) => x < 0 ? 0 : (x > 1 ? 1 : x);

    private static bool SysctlInt(string name, ref int val)
    {
        try
        {
            if (!OperatingSystem.IsMacOS())
                return false;

            // The length is in and out; a value wider than an int makes the call fail instead of
            // overrunning.
            nuint len = sizeof(int);
            return sysctlbyname(name, ref val, ref len, nint.Zero, 0) == 0;
        }
        catch
        {
            return false;
        }
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
    }

    // --- P/Invoke ---

    private const string LIB = "libSystem.dylib";

    [DllImport(LIB)] private static extern uint mach_host_self();
    [DllImport(LIB)] private static extern int getpid();

    [DllImport(LIB)]
    private static extern int host_statistics(uint host, int flavor, ref host_cpu_load_info info, ref int count);

    // Per-process rusage, layout-checked against <sys/resource.h>: the uuid + user/system
    // times + package-idle/interrupt wakeups + pageins (seven uint64s), then wired /
    // resident / phys_footprint.
    [DllImport(LIB)]
    private static extern int proc_pid_rusage(int pid, int flavor, ref rusage_info_v4 buffer);

    [DllImport(LIB)]
    private static extern int sysctlbyname([MarshalAs(UnmanagedType.LPStr)] string name,
                                           ref int oldp, ref nuint oldlenp,
                                           nint newp, nuint newlen);

    private const int HOST_CPU_LOAD_INFO = 3;
    private const int RUSAGE_INFO_V4 = 4;

    [StructLayout(LayoutKind.Sequential)]
    private struct host_cpu_load_info
    {
        public uint user;
        public uint system;
        public uint idle;
        public uint nice;
    }

    /// <summary>
    /// Field order and count must match the kernel's version-4 record exactly, because the kernel
    /// fills the whole buffer and the disk counters are read by position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private struct rusage_info_v4
    {
        public ulong ri_uuid_0, ri_uuid_1;
        public ulong ri_user_time;
        public ulong ri_system_time;
        public ulong ri_pkg_idle_wkups;
        public ulong ri_interrupt_wkups;
        public ulong ri_pageins;
        public ulong ri_wired_size;
        public ulong ri_resident_size;
        public ulong ri_phys_footprint;
        public ulong ri_proc_start_abstime;
        public ulong ri_proc_exit_abstime;
        public ulong ri_child_user_time, ri_child_system_time, ri_child_pkg_idle_wkups,
                     ri_child_interrupt_wkups, ri_child_pageins, ri_child_elapsed_abstime;
        public ulong ri_diskio_bytesread, ri_diskio_byteswritten;
        public ulong ri_cpu_time_qos_default;
        public ulong ri_cpu_time_qos_maintenance;
        public ulong ri_cpu_time_qos_background;
        public ulong ri_cpu_time_qos_utility;
        public ulong ri_cpu_time_qos_legacy;
        public ulong ri_cpu_time_qos_user_initiated;
        public ulong ri_cpu_time_qos_user_interactive;
        public ulong ri_billed_system_time;
        public ulong ri_serviced_system_time;
        public ulong ri_logical_writes;
        public ulong ri_lifetime_max_phys_footprint;
        public ulong ri_instructions;
        public ulong ri_cycles;
        public ulong ri_billed_energy;
        public ulong ri_serviced_energy;
        public ulong ri_interval_max_phys_footprint;
        public ulong ri_runnable_time;
        public ulong ri_flags;
    }
}
