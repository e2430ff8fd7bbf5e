using SelreRa.Core.Audio;
using SelreRa.Core.Reports;
using SelreRa.Core.Timecode;

namespace SelreRa.Core.QC;

/// <summary>
/// Catches a channel that is dead for the whole program.
///
/// The pattern that is a finding is a channel that never sounds while its siblings of the same
/// mix do: an unplugged front, a missing element. LFE and surround channels are expected to be
/// quiet and are not reported.
/// </summary>
public static class SilentChannelAnalyzer
{
    public const string CheckId = "audio.silent_channel";
    public const string ClassName = "audio_silent_channel";

    /// <summary>Length of the window the loudest second is measured over.</summary>
    public const long SecondMs = 1000L;

    public sealed record ChannelLevel(
        int Index,
        double ProgramDbfs,
        double LoudestSecondDbfs,
        int Seconds,
        long MeasuredMs
    );

    /// <summary>
    /// Whether a stream is expected to be quiet, so low output is not a finding: LFE and the
    /// surround pair.
    /// </summary>
    public static bool ExpectedQuiet(ChannelIdentity? id)
    {
        var kind = id?.Channel.Kind;
        return kind == ChannelKind.Lfe
            || kind == ChannelKind.LeftSurround
            || kind == ChannelKind.RightSurround;
    }

    /// <summary>A stream's name, with the assumption flagged.</summary>
    public static string Name(IReadOnlyList<ChannelIdentity>? ids, int index)
    {
        // An index past the identity list falls back to the plain channel number.
        ChannelIdentity? id = ids != null && index < ids.Count ? ids[index] : null;
        var wire = "channel " + (index + 1);
        if (id == null || id.Channel.Kind == ChannelKind.Unknown) return wire;
        var parts = new List<string> { id.Channel.Label };
        // The mix name is omitted for mono tracks, where it would add nothing.
        if (id.Mix.Length > 0 && id.Mix != "Mono tracks")
            parts.Add(id.Mix);
        if (id.Assumed) parts.Add("assumed");
        return wire + " (" + string.Join(", ", parts) + ")";
    }

    /// <summary>
    /// The floor of 1e-20 keeps digital silence finite at -200 dB, where log10 of zero would be
    /// negative infinity.
    /// </summary>
    private static double Db(double power) => 10.0 * Math.Log10(Math.Max(power, 1e-20));

    /// <summary>
    /// Per-channel level over the whole program. <c>ProgramDbfs</c> is the energy average across
    /// everything measured. <c>LoudestSecondDbfs</c> is the busiest 1 s window, and it is what the
    /// decision reads: a channel that speaks for one second in the program is not dead.
    /// </summary>
    public static IReadOnlyList<ChannelLevel> Measure(IReadOnlyList<AudioWindowStat> windows)
    {
        // The channel count comes from the first window that carries levels; with none, there is
        // nothing to measure.
        var n = 0;
        foreach (var w in windows)
            if (w.ChannelRms is { Length: > 0 } r)
            {
                n = w.ChannelRms.Length;
                break;
            }
        if (n == 0)
            return Array.Empty<ChannelLevel>();

        var sumPower = new double[n];
        var sumMs = new long[n];
        // The 1 s window currently open for each channel and when it opened.
        var curPower = new double[n];
        var curMs = new long[n];
        var curStartMs = new long[n];
        var best = new double[n];
        var seconds = new int[n];
        for (var i = 0; i < n; i++)
        {
            best[i] = double.NegativeInfinity;
            curStartMs[i] = long.MinValue;
        }

        foreach (var w in windows)
        {
            // Windows whose channel count differs from the first non-empty one are skipped, so
            // every index refers to the same channel throughout.
            if (w.ChannelRms is not { } rms || rms.Length != n)
                continue;
            var ms = Math.Max(0L, w.EndMs - w.StartMs);
            for (var i = 0; i < n; i++)
            {
                var r = rms[i];
                // A NaN level drops only that channel's share of the window; the other channels
                // still count it.
                if (float.IsNaN(r))
                    continue;
                // Power is weighted by window length, so windows of uneven length average
                // correctly: 0.1 RMS over 500 ms adds 5.
                var power = (double)r * r * ms;
                sumPower[i] += power;
                sumMs[i] += ms;

                if (curStartMs[i] == long.MinValue)
                    curStartMs[i] = w.StartMs;
                curPower[i] += power;
                curMs[i] += ms;
                // A second closes once the span since it opened reaches 1000 ms, so with 400 ms
                // windows it closes after the third, covering 1200 ms.
                if (w.EndMs - curStartMs[i] >= SecondMs)
                {
                    if (curMs[i] > 0)
                    {
                        var level = Db(curPower[i] / curMs[i]);
                        if (level > best[i])
                            best[i] = level;
                        seconds[i]++;
                    }
                    curPower[i] = 0.0;
                    curMs[i] = 0L;
                    // The next second opens where this one ended. A partial second left open at
                    // the end is never scored.
                    curStartMs[i] = w.EndMs;
                }
            }
        }

        var result = new List<ChannelLevel>(n);
        for (var i = 0; i < n; i++)
        {
            var program = sumMs[i] > 0 ? Db(sumPower[i] / sumMs[i]) : double.NegativeInfinity;
            result.Add(
                new ChannelLevel(
                    i,
                    program,
                    seconds[i] > 0 ? best[i] : program,
                    seconds[i],
                    sumMs[i]
                )
            );
        }
        return result;
    }

    public static List<QcEvent> Analyze(
        IReadOnlyList<AudioWindowStat> windows,
        IReadOnlyList<ChannelIdentity>? identities,
        double floorDbfs,
        long minMs,
        QcSeverity severity,
        double fps,
        long durationMs
    )
    {
        var events = new List<QcEvent>();
        var levels = Measure(windows);
        // Silence is judged against siblings, so fewer than two channels can never produce a
        // finding.
        if (levels.Count < 2)
            return events;

        ChannelIdentity? Id(int i) =>
            identities != null && i < identities.Count ? identities[i] : null;
        // Channels only silence-check against siblings from the same source.
        string MixKey(int i) => Id(i) is { } id ? (id.Mix.Length > 0 ? "mix " + id.Mix : "stream " + id.AudioStream) : "stream 0";
        bool Silent(ChannelLevel l) => l.LoudestSecondDbfs < floorDbfs;

        // An unknown frame rate falls back to 25 fps, used only for the frame and timecode fields.
        var fpsEff = fps > 0 ? fps : 25.0;
        foreach (var l in levels)
        {
            // A channel needs at least a second of measurement, and at least minMs, before its
            // silence counts as a finding.
            if (ExpectedQuiet(Id(l.Index)) || !Silent(l) || l.MeasuredMs < Math.Max(SecondMs, minMs))
                continue;
            // A silent channel is reported only when a non-quiet sibling of the same mix sounds,
            // so an all-silent mix yields nothing.
            var siblings = levels
                .Where(o =>
                    o.Index != l.Index
                    && MixKey(o.Index) == MixKey(l.Index)
                    && !ExpectedQuiet(Id(o.Index))
                    && !Silent(o)
                )
                .ToList();
            if (siblings.Count == 0)
                continue;

            var rest = string.Join(
                ", ",
                siblings.Select(o => $"{Name(identities, o.Index)} {o.ProgramDbfs:0.0}")
            );
            var desc =
                $"{Capitalised(Name(identities, l.Index))} is silent over the program: its loudest second is "
                + $"{l.LoudestSecondDbfs:0.0} dBFS, under the silence floor of "
                + $"{floorDbfs:0} dBFS, while the other channel{(siblings.Count == 1 ? "" : "s")} of its mix "
                + $"carr{(siblings.Count == 1 ? "ies" : "y")} sound: {rest} dBFS over the program. A dead channel or a missing element, not a mono mix (a mono mix "
                + "sounds on both).";

            // The finding spans the whole program, at least 1 ms even if the duration is zero or
            // unknown.
            var endMs = Math.Max(1L, durationMs);
            events.Add(
                new QcEvent
                {
                    CheckId = CheckId,
                    CheckName = "Silent channel",
                    ClassName = ClassName,
                    Severity = severity,
                    StartMs = 0,
                    EndMs = endMs,
                    StartFrame = 0,
                    EndFrame = (int)Math.Round(endMs / 1000.0 * fpsEff),
                    StartTimecode = SmpteTimecode.FromSeconds(0.0, fpsEff),
                    EndTimecode = SmpteTimecode.FromSeconds(endMs / 1000.0, fpsEff),
                    PeakConfidence = 1f,
                    AvgConfidence = 1f,
                    Description = desc,
                    ThumbnailBase64 = "",
                    PrecededByEdit = false,
                }
            );
        }
        return events;
    }

    private static string Capitalised(string s) =>
        s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
}
