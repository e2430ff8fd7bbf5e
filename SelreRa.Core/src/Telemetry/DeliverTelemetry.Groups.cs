using static SelreRa.Core.Telemetry.TelemetryKind;
using static SelreRa.Core.Telemetry.TelemetryVariant;

namespace SelreRa.Core.Telemetry;

/// <summary>The analysis progress the Deliver page reads for the current open.</summary>
public sealed record DeliverAnalysisInput(bool Running, long FramesDone, long FramesTotal, double ElapsedSeconds, double SourceFps, int Workers = 1);

/// <summary>
/// Telemetry for the panel's <c>Deliver</c> page: groups of rows, each with its
/// label, value, kind and variant.
/// <para>
/// The page reads several things at once: how fast the current playback is
/// actually giving frames to the screen, what the machine is doing, what this app
/// is using, what the last run found, and what the current analysis has done.
/// Keeping them apart keeps each true: the machine's figures are the whole
/// machine's, not this app's.
/// </para>
/// <para>
/// It is pure: it builds rows from the readings handed to it and touches nothing of
/// the UI, the machine, or Core's state.
/// </para>
/// </summary>
public static class DeliverTelemetry
{
    /// <summary>
    /// The invariant culture keeps a period as the decimal separator, whatever the machine's locale
    /// is.
    /// </summary>
    static string F1(double x) => x.ToString("0.0", global::System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// CPU (and GPU) percentage from which a machine reading turns amber: the
    /// machine is then competing with whatever else it is being asked to do.
    /// </summary>
    public const double CpuWarn = 85;

    /// <summary>At or above this percentage the reading is red.</summary>
    public const double CpuBad = 95;

    /// <summary>
    /// Builds the page's groups in order: PLAYBACK, SYSTEM, THIS APP when the
    /// machine was read, LAST RUN, and ANALYSIS once frames have been checked.
    /// </summary>
    public static IReadOnlyList<TelemetryGroup> Build(DeliverTelemetryInput i)
    {
        var g = new List<TelemetryGroup>
        {
            Playback(i),
            System(i),
        };
        // THIS APP describes this app alone: resident memory with its peak, and
        // CPU. It never mixes with the SYSTEM group, whose figures are the whole
        // machine.
        if (i.Machine is { } ss) g.Add(ThisApp(ss));
        g.Add(Run(i));
        // A present analysis with no frames checked adds no group, so ANALYSIS never shows zero
        // frames or a rate over nothing.
        if (i.Analysis is { FramesDone: > 0 } an) g.Add(Analysis(an));
        return g;
    }

    /// <summary>
    /// A number of mebibytes as the machine reports it: megabytes while that is
    /// the sensible unit, gigabytes once it is not, to one decimal.
    /// </summary>
    static string Size(double mb) => mb >= 1024
        ? F1(mb / 1024) + " GB"
        : mb.ToString("0", global::System.Globalization.CultureInfo.InvariantCulture) + " MB";

    static TelemetryGroup ThisApp(DeliverMachineInput m) => new("THIS APP",
    [
        new("Memory", Size(m.AppMemMb), Number, Neutral,
            "Memory this app holds now (resident): decoded frames, scopes and the report. The machine's own figure is under SYSTEM."),
        new("Peak memory", Size(m.AppMemPeakMb), Number, Neutral,
            "The most memory this app has held since the last run began (or since it started, before any run)."),
        new("CPU", m.AppCpuPct.ToString("0", global::System.Globalization.CultureInfo.InvariantCulture) + " %", Number, Neutral,
            "How much of the whole machine's processing this app used in the last second (all cores together). The machine's total is under SYSTEM."),
    ]);

    static TelemetryGroup Analysis(DeliverAnalysisInput a)
    {
        var rows = new List<TelemetryRow>();
        // How the check ran: one pass over the file, or the file cut into chunks
        // checked at the same time. It is said here because it changes what the
        // processing rate below means for the machine you are watching it on.
        rows.Add(new TelemetryRow("Mode", a.Workers > 1 ? "parallel, " + a.Workers + " chunks" : "single pass",
            Text, Neutral,
            a.Workers > 1
                ? "The file was split into chunks checked at the same time (Settings, Parallel analysis). Black and Blanking ran once over the whole file."
                : "The file was checked from start to end in one pass."));
        // N0 with the invariant culture groups thousands with commas. Example: 12345 becomes
        // "12,345".
        var checked_ = a.FramesDone.ToString("N0", global::System.Globalization.CultureInfo.InvariantCulture);
        var inFile = a.FramesTotal.ToString("N0", global::System.Globalization.CultureInfo.InvariantCulture);
        // An unknown frame count (0) must read as that, never as a denominator of
        // nothing; and where the analysis has passed what the file declares, the
        // extra still counts.
        string t = a.FramesTotal <= 0 ? checked_
            : a.FramesDone > a.FramesTotal ? checked_ + " (the file reports " + inFile + ")"
            : checked_ + " of " + inFile;
        rows.Add(new("Frames checked", t, Number, Neutral,
            a.Running ? "Frames the checks have been through so far." : "Frames the checks went through."));
        // Under half a second the rate would come from too few frames, so the row reads
        // "measuring". A negative elapsed time also lands here, so the division below never sees a
        // divisor under 0.5.
        if (a.ElapsedSeconds < 0.5)
            rows.Add(new("Processing", "measuring", Flag, Neutral,
                "The checking rate in frames per second. It reads nothing for the first half second so a start-up burst does not mislead."));
        else
        {
            // Safe from division by zero: ElapsedSeconds is at least 0.5 here. Example: 12,000
            // frames in 40 s gives 300 fps, and against a 25 fps source that is 12.0x real time.
            var fps = a.FramesDone / a.ElapsedSeconds;
            // An unknown or zero source rate drops the real-time comparison and leaves only the
            // raw rate.
            var rel = a.SourceFps > 0 ? "  (" + F1(fps / a.SourceFps) + "x real time)" : "";
            rows.Add(new("Processing", fps.ToString("0", global::System.Globalization.CultureInfo.InvariantCulture) + " fps" + rel, Number, Neutral,
                (a.Running ? "The checking rate so far: frames checked over time taken." : "The average checking rate of the run: frames checked over time taken.")
                + " Compared with the file's own rate it says how many times faster than playing it the checks ran."));
        }
        return new("ANALYSIS", rows);
    }

    /// <summary>
    /// PLAYBACK: how fast the current preview actually delivers frames against the
    /// file's own rate. Green at 95 % of the target or better, amber from 85 %, red
    /// below.
    /// </summary>
    public static TelemetryGroup Playback(DeliverTelemetryInput i)
    {
        var rows = new List<TelemetryRow>();
        if (!i.Loaded)
            rows.Add(new TelemetryRow("Delivered", "no file", Flag, Neutral, "Open a file to see how fast its frames reach the screen."));
        else if (!i.Playing || i.TargetFps <= 0)
            rows.Add(new TelemetryRow("Delivered", "paused", Flag, Neutral, "Frames are delivered while the video plays; this reads from the last second of playback."));
        else
        {
            // TargetFps is above zero here because the branch above catches zero and below.
            // Example: 23.0 delivered against 24.0 is 0.958, which is Good; 21.0 is 0.875, which
            // is Warn.
            var ratio = i.DeliveredFps / i.TargetFps;
            var v = ratio >= 0.95 ? Good : ratio >= 0.85 ? Warn : Bad;
            rows.Add(new TelemetryRow("Delivered", F1(i.DeliveredFps) + " of " + F1(i.TargetFps) + " fps",
                Number, v, "Frames reaching the screen each second against the file's own rate. Green at 95 % or more, amber at 85 %, red below: the picture is then falling behind."));
            rows.Add(new TelemetryRow("Frame time", F1(i.MeanMs) + " ms mean, " + F1(i.WorstMs) + " worst",
                Number, Neutral, "How long each frame took to arrive over the last second, the average and the slowest."));
            // Any late frame at all turns the row amber. It never goes red.
            rows.Add(new TelemetryRow("Late frames", i.Late + " of " + i.WindowFrames, Number,
                i.Late == 0 ? Good : Warn, "Frames that arrived after their time in the last second."));
        }
        return new TelemetryGroup("PLAYBACK", rows);
    }

    /// <summary>
    /// SYSTEM: CPU, Memory with memory pressure in the variant, the disk read rate,
    /// and, when the machine was read, GPU busy and memory, throttling, and
    /// temperature stated as not measured rather than a guess.
    /// </summary>
    public static TelemetryGroup System(DeliverTelemetryInput i)
    {
        // Memory pressure 4 or more reads red, 2 or more amber; below that the
        // system is managing.
        var memVariant = i.MemPressure >= 4 ? Bad : i.MemPressure >= 2 ? Warn : (TelemetryVariant?)null;
        // CPU earns its Warn/Bad from utilisation: from 85 % of the machine it is
        // already competing with what else it is being asked to do, and from 95 %
        // analysis is plainly the thing holding decoded frames back. Memory keeps
        // its own rule (the system's own pressure levels).
        var rows = new List<TelemetryRow>
        {
            SysRow("CPU", "How busy the whole machine is, all cores together. Amber from 85 %, red from 95 %: decoding and analysis then compete for time.", i.CpuPct, i.CpuOk),
            SysRow("Memory", "How much of the machine's memory is in use. Amber or red when the system reports memory pressure.", i.MemPct, i.MemOk, memVariant),
            i.DiskOk
                ? new TelemetryRow("Read", F1(i.DiskMBps) + " MB/s", Number, Neutral, "How fast the disk is being read now, from the open file and everything else on the machine.")
                : new TelemetryRow("Read", "not measured", Flag, Neutral, "How fast the disk is being read. This reading is not available on this machine."),
        };
        if (i.Machine is { } ss)
        {
            // The GPU uses the same 85 % and 95 % thresholds as the CPU.
            rows.Add(ss.GpuOk
                ? new TelemetryRow("GPU", ss.GpuPct.ToString("0", global::System.Globalization.CultureInfo.InvariantCulture) + " %", Number,
                    ss.GpuPct >= CpuBad ? Bad : ss.GpuPct >= CpuWarn ? Warn : Good,
                    "How busy the graphics processor is. On this Mac it shares memory with the system, so its memory is a part of the machine's.")
                : new TelemetryRow("GPU", "not measured", Flag, Neutral, "How busy the graphics processor is. This reading is not available on this machine."));
            // GPU memory is shown only when GPU busy was measured, so no row appears with a
            // guessed value.
            if (ss.GpuOk) rows.Add(new TelemetryRow("GPU memory", Size(ss.GpuMemMb), Number, Neutral, "Memory the graphics processor holds. It is the system's own memory, shared, not a separate store."));
            // When throttling was not measured, this row says so instead of "none". A limit of 100
            // or more, or no limit value, reads "none". Below 70 % is red, and from 70 % up to 99
            // % is amber.
            rows.Add(ss.ThermalOk
                ? ss.SpeedLimitPct is int sl and < 100
                    ? new TelemetryRow("Throttling", "limited to " + sl + " %", Flag, sl < 70 ? Bad : Warn,
                        "The system is slowing the processor to stay cool: frames may be late and checks slower until it cools.")
                    : new TelemetryRow("Throttling", "none", Flag, Good, "The system reports no processor speed limit.")
                : new TelemetryRow("Throttling", "not measured", Flag, Neutral,
                    "Whether the system is slowing the processor to stay cool. This reading is not available on this machine."));
            // This row is always a flag whenever machine readings exist, and it never carries a
            // value.
            rows.Add(new TelemetryRow("Temperature", "not measured", Flag, Neutral,
                "macOS gives no temperature reading to an ordinary app, so none is shown rather than a guess. Throttling above is the effect that matters."));
        }
        return new TelemetryGroup("SYSTEM", rows);
    }

    /// <summary>One machine percentage as a number row, or a flag when unmeasured.</summary>
    internal static TelemetryRow SysRow(string label, string hint, double pct, bool ok, TelemetryVariant? forced = null)
        => ok
            ? new(label, pct.ToString("0", global::System.Globalization.CultureInfo.InvariantCulture) + " %", Number,
                forced ?? (pct >= CpuBad ? Bad : pct >= CpuWarn ? Warn : Good), hint)
            : new(label, "not measured", Flag, Neutral, hint + " This reading is not available on this machine.");

    /// <summary>
    /// LAST RUN: the run's state or verdict and its time, and once finished its
    /// findings and the groups that ran; a run with groups that did not run is not
    /// a pass.
    /// </summary>
    static TelemetryGroup Run(DeliverTelemetryInput i)
    {
        var rows = new List<TelemetryRow>();
        // RunState is compared as an exact, case-sensitive string. "none" ends the group with the
        // state row alone.
        if (i.RunState == "none")
        {
            rows.Add(new TelemetryRow("State", "not run yet", Flag, Neutral, "No QC has been run on this file in this window."));
            return new TelemetryGroup("LAST RUN", rows);
        }

        // Any RunState other than "none" or "running" is treated as finished, so findings and
        // checks are shown for it.
        bool running = i.RunState == "running";
        // With no verdict text, the state reads "finished" and is coloured Warn. Any verdict other
        // than PASS or FAIL, such as a partial pass, is also Warn.
        rows.Add(new TelemetryRow("State",
            running ? "running" : i.RunVerdict.Length > 0 ? i.RunVerdict : "finished",
            Flag, running ? Neutral : i.RunVerdict == "FAIL" ? Bad : i.RunVerdict == "PASS" ? Good : Warn, "The run's own verdict, as the report says it. A PARTIAL PASS means some checks did not run."));
        rows.Add(new TelemetryRow("Time", i.Elapsed, TelemetryKind.Timecode, Neutral, running ? "How long this run has been going." : "How long the run took."));
        if (!running)
        {
            // An overflowing sum of counts would wrap around, and the Findings row would then show
            // a wrong total.
            int total = i.Critical + i.Error + i.Warning + i.Info;
            // Critical and Error both colour the row red, Warning alone colours it amber, and Info
            // never raises it above green.
            rows.Add(new TelemetryRow("Findings", total == 0 ? "none" : total.ToString(global::System.Globalization.CultureInfo.InvariantCulture),
                Number, i.Critical + i.Error > 0 ? Bad : i.Warning > 0 ? Warn : Good, "All findings from the run, before any review."));
            // The severity split is shown only when there is something to split.
            if (total > 0)
                rows.Add(new TelemetryRow("By severity", $"{i.Critical} critical, {i.Error} error, {i.Warning} warning, {i.Info} info",
                    Text, Neutral, "The same findings split by severity."));
            // Any group that did not run turns the row amber, even if every group that ran was
            // clean.
            rows.Add(new TelemetryRow("Checks", i.GroupsRan + " groups ran" + (i.GroupsNotRun > 0 ? ", " + i.GroupsNotRun + " did not" : ""),
                Text, i.GroupsNotRun > 0 ? Warn : Good, "Groups that did not run are not clean: nothing was checked there."));
        }
        return new TelemetryGroup("LAST RUN", rows);
    }
}
