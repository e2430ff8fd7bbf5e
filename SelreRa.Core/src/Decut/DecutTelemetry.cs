/*
 * Turns one comparison's analysis, the selected region, the viewer mode and two viewers' playback
 * snapshots into an ordered list of titled groups of rows, each row pairing a display string with
 * a kind, a colour variant and a plain-language explanation. Build is the entry point: it calls
 * one private builder per group, and each builder reads only its own slice of the input. Colour
 * thresholds are either literal constants or come from the AccuracyPreset for the input's level.
 * The class keeps no state between calls. LevelOf is separate and recovers the accuracy level from
 * the report's method label.
 */
using System.Collections.Generic;
using System.Globalization;
using SelreRa.Core.Telemetry;

namespace SelreRa.Core.Decut;

/// <summary>
/// The numbers behind a comparison, written for whoever has to accept or refuse it: how much of each
/// clip the engine could account for, how close the matches are, which checks agreed, and what the
/// playback looked like when the numbers were taken.
///
/// These are facts about the decision, computed by the engine, not a simulation: every row is what
/// <see cref="DecutAnalysis"/> or the two <see cref="DecutViewerTelemetry"/> snapshots say, and a row says
/// "none" or "not loaded" rather than inventing a value.
/// </summary>
public static class DecutTelemetry
{
    /// <summary>
    /// Formats with one decimal under the invariant culture, so the separator is always a dot
    /// whatever the user's locale, for example 12.345 becomes "12.3".
    /// </summary>
    private static string F1(double x) => x.ToString("0.0", CultureInfo.InvariantCulture);
    /// <summary>
    /// Takes a fraction, not a percentage, and shows it as a whole percent, for example 0.954
    /// becomes "95 %"; only the text is rounded, never the value the callers colour by.
    /// </summary>
    private static string P0(double x) => (x * 100.0).ToString("0", CultureInfo.InvariantCulture) + " %";

    /// <summary>
    /// The level that produced this report, read from the hash algorithm label it carries (the engine
    /// writes the level into the method string). Reports with no level read as Medium, the default.
    /// </summary>
    public static AccuracyLevel LevelOf(DecutReport report)
    {
        // A null label becomes empty, so neither tag is found and the level falls through to
        // Medium.
        string a = report.HashAlgorithm ?? "";
        // The tag search is ordinal and case-sensitive, so "[LOW]" is not recognised; Low is
        // tested first, so a label carrying both tags reads as Low.
        if (a.Contains("[low]", System.StringComparison.Ordinal))
        {
            return AccuracyLevel.Low;
        }
        if (a.Contains("[high]", System.StringComparison.Ordinal))
        {
            return AccuracyLevel.High;
        }
        return AccuracyLevel.Medium;
    }

    /// <summary>
    /// The groups the panel shows, in this order: the selected region (always present; says so
    /// when no block is selected), the comparison verdict, the source-integrity checks (only when
    /// a comparison has been run), and the two viewers' delivery telemetry.
    /// </summary>
    public static IReadOnlyList<TelemetryGroup> Build(DecutTelemetryInput i)
    {
        // The region and comparison groups come first even before any comparison has run; each
        // builder handles a null analysis itself.
        var groups = new List<TelemetryGroup> { Region(i), Comparison(i) };
        // Integrity dereferences the report unconditionally, so it is added only with an analysis,
        // giving either four or five groups.
        if (i.Analysis != null)
        {
            groups.Add(Integrity(i.Analysis));
        }
        // Both playback groups are always appended, because Playback handles an unloaded viewer
        // with its own row.
        groups.Add(Playback("Playback · clip A", i.A));
        groups.Add(Playback("Playback · clip B", i.B));
        return groups;
    }

    /// <summary>The selected block's facts, or one neutral row when nothing is selected.</summary>
    private static IReadOnlyList<TelemetryRow> RegionRows(DecutTelemetryInput i)
    {
        DecutRegion? r = i.Region;
        DecutAnalysis? a = i.Analysis;
        // A region alone is not enough: the frame rates and the region total come from the
        // analysis, so a selection without an analysis still shows the "none" row.
        if (r == null || a == null)
        {
            return new[]
            {
                new TelemetryRow(
                    "Selection",
                    "none",
                    TelemetryKind.Flag,
                    TelemetryVariant.Neutral,
                    "Click a block on either timeline, or a row in the table, to see how sure the engine is about that stretch.")
            };
        }
        // The thresholds follow the level passed in the input, not the level LevelOf would read
        // from the report.
        AccuracyPreset p = AccuracyPreset.For(i.Level);
        double fpsA = a.Report.ClipA.Fps;
        double fpsB = a.Report.ClipB.Fps;
        var rows = new List<TelemetryRow>();
        // The region number is shown as given beside the report's region count; nothing here
        // checks that it lies within that count.
        rows.Add(new TelemetryRow(
            "Selection",
            $"#{i.RegionNumber} of {a.Report.Regions.Count}",
            TelemetryKind.Flag,
            TelemetryVariant.Neutral,
            "The region you clicked, numbered as on the timelines and the table."));
        // Only Match is green and only Replace and Delete are amber; Move, Insert and any other
        // operation stay neutral.
        rows.Add(new TelemetryRow(
            "Operation",
            r.Operation.ToString().ToUpperInvariant(),
            TelemetryKind.Flag,
            r.Operation == DecutOperation.Match ? TelemetryVariant.Good : (r.Operation == DecutOperation.Replace || r.Operation == DecutOperation.Delete ? TelemetryVariant.Warn : TelemetryVariant.Neutral),
            "What happened to this stretch between the two clips. Match: the same picture in both. Move: the same picture at another place. Replace: a different picture in the same slot. Insert: only in B. Delete: only in A. Green is a match; amber is a change that removed or swapped picture."));
        // The out frame is exclusive, so the last frame shown is aout - 1: with ain 48 and aout 72
        // at 24 fps, the row spans 2000 ms to 71 / 24 × 1000 ≈ 2958.3 ms before conversion to
        // timecode. If either end is missing, the row is left out.
        if (r.AFrameIn is long ain && r.AFrameOut is long aout)
        {
            rows.Add(new TelemetryRow(
                "In clip A",
                DecutEdlExporter.MsToSmpte(ain / fpsA * 1000.0, fpsA) + " to " + DecutEdlExporter.MsToSmpte((aout - 1) / fpsA * 1000.0, fpsA),
                TelemetryKind.Timecode,
                TelemetryVariant.Neutral,
                $"Frames {ain} to {aout - 1} of clip A, first to last frame of the stretch."));
        }
        if (r.BFrameIn is long bin && r.BFrameOut is long bout)
        {
            rows.Add(new TelemetryRow(
                "In clip B",
                DecutEdlExporter.MsToSmpte(bin / fpsB * 1000.0, fpsB) + " to " + DecutEdlExporter.MsToSmpte((bout - 1) / fpsB * 1000.0, fpsB),
                TelemetryKind.Timecode,
                TelemetryVariant.Neutral,
                $"Frames {bin} to {bout - 1} of clip B, first to last frame of the stretch."));
        }
        // Length prefers A's span, falls back to B's, and is 0 when neither side has both ends;
        // the subtraction is already the frame count because out is exclusive, so 72 - 48 gives 24
        // frames. The N0 format here follows the current culture, unlike the invariant helpers.
        long len = r.AFrameIn is long a3 && r.AFrameOut is long a4
            ? a4 - a3
            : (r.BFrameIn is long b3 && r.BFrameOut is long b4 ? b4 - b3 : 0);
        rows.Add(new TelemetryRow(
            "Length",
            $"{len:N0} frames",
            TelemetryKind.Number,
            TelemetryVariant.Neutral,
            "How many frames the stretch covers."));
        // Confidence and hash distance are shown only for Match and Move, the operations that
        // claim the same picture on both sides.
        if (r.Operation is DecutOperation.Match or DecutOperation.Move)
        {
            // The colour uses the unrounded value, so two regions both showing "95 %" can differ:
            // 0.9504 is green and 0.9496 is amber. Exactly 0.8 is red.
            TelemetryVariant confVariant = r.Confidence > 0.95 ? TelemetryVariant.Good : r.Confidence > 0.8 ? TelemetryVariant.Warn : TelemetryVariant.Bad;
            rows.Add(new TelemetryRow(
                "Confidence",
                P0(r.Confidence),
                TelemetryKind.Number,
                confVariant,
                $"How closely the frame fingerprints agree across the stretch, 0 to 100 %. Green above 95 %, amber above 80 %, red at or below. Computed from the average fingerprint distance of the matched frames."));
            // The hash distance row is added for moves only; plain matches show confidence alone.
            if (r.Operation == DecutOperation.Move)
            {
                // The value is treated as a distance, where lower is closer: at or under the
                // preset's MatchThreshold it is green, at or under GrayZoneMax amber, and above
                // that red.
                rows.Add(new TelemetryRow(
                    "Mean hash distance",
                    F1(r.HashSimilarity) + " of 64 bits",
                    TelemetryKind.Number,
                    r.HashSimilarity <= p.MatchThreshold ? TelemetryVariant.Good : (r.HashSimilarity <= p.GrayZoneMax ? TelemetryVariant.Warn : TelemetryVariant.Bad),
                    $"How many of the 64 fingerprint bits differ on average between the frames of the moved stretch and their twins. {p.MatchThreshold} or fewer is a match at this accuracy; up to {p.GrayZoneMax} is in the gray zone. Lower is closer."));
            }
        }
        // The row appears when at least one edge value exists; a missing side is printed as "-".
        if (r.SsimStart.HasValue || r.SsimEnd.HasValue)
        {
            // A missing side becomes positive infinity, so Min returns the value that is present.
            // With both present the worse one decides: a start of 0.97 and an end of 0.91 give
            // 0.91.
            double worst = System.Math.Min(r.SsimStart ?? double.PositiveInfinity, r.SsimEnd ?? double.PositiveInfinity);
            // Anything from 0.95 up is green. Between the preset's SsimThreshold and 0.95 is
            // amber, and below the threshold is red. If a preset's threshold is 0.95 or higher,
            // the amber band is empty.
            TelemetryVariant ssv = worst >= 0.95 ? TelemetryVariant.Good : worst >= p.SsimThreshold ? TelemetryVariant.Warn : TelemetryVariant.Bad;
            rows.Add(new TelemetryRow(
                "Edge similarity",
                (r.SsimStart?.ToString("0.000", CultureInfo.InvariantCulture) ?? "-") + " / " + (r.SsimEnd?.ToString("0.000", CultureInfo.InvariantCulture) ?? "-"),
                TelemetryKind.Number,
                ssv,
                $"Pixel-level similarity (SSIM, 0 to 1) of the first and the last frame of the stretch, start / end. At or above 0.95 confirms the match; below {p.SsimThreshold:0.00} the stretch was demoted to Replace. Measured at High accuracy only."));
        }
        return rows;
    }

    private static TelemetryGroup Region(DecutTelemetryInput i)
        => new("Selected region", RegionRows(i));

    private static TelemetryGroup Comparison(DecutTelemetryInput i)
    {
        DecutAnalysis? a = i.Analysis;
        // The mode is read before the branch because the viewer mode row is appended whether or
        // not a comparison exists.
        string mode = i.Mode.ToString().ToUpperInvariant();
        var rows = new List<TelemetryRow>();
        if (a == null)
        {
            rows.Add(new TelemetryRow(
                "Comparison",
                "not run",
                TelemetryKind.Flag,
                TelemetryVariant.Neutral,
                "Open two clips and press Compare."));
        }
        else
        {
            DecutSummary s = a.Report.Summary;
            // Same is green and CannotTell is amber; every other relation is neutral.
            rows.Add(new TelemetryRow(
                "Verdict",
                DecutVerdictWords.Label(a.Verdict.Relation),
                TelemetryKind.Flag,
                a.Verdict.Relation == DecutRelation.Same ? TelemetryVariant.Good : (a.Verdict.Relation == DecutRelation.CannotTell ? TelemetryVariant.Warn : TelemetryVariant.Neutral),
                "What the evidence says about the two clips: Same, Related (shares footage, not identical), Different, or Inconclusive (the evidence fell short of a verdict either way; not a finding that the clips differ). Green is Same; amber is Inconclusive."));
            // Low coverage is never red: 0.04 shows "4 %" in neutral, from 0.05 it is amber, and
            // from 0.9 green.
            rows.Add(new TelemetryRow(
                "Shared picture",
                P0(a.Coverage.OfShorter),
                TelemetryKind.Number,
                a.Coverage.OfShorter >= 0.9 ? TelemetryVariant.Good : (a.Coverage.OfShorter >= 0.05 ? TelemetryVariant.Warn : TelemetryVariant.Neutral),
                "The share of the shorter clip's frames whose picture is found in the other clip (matches plus moves). Green at 90 % or more, amber above 5 %."));
            // Only DistinctShare picks the wording. A failed guard with distinct share under 0.3
            // reads "static", and any other failure reads "too few found". The 30 % and 50 % in
            // the explanation are literals here, not values read from the guard.
            rows.Add(new TelemetryRow(
                "Picture check",
                a.Guard.Passes ? "trusted" : (a.Guard.DistinctShare < 0.3 ? "static" : "too few found"),
                TelemetryKind.Flag,
                a.Guard.Passes ? TelemetryVariant.Good : TelemetryVariant.Warn,
                $"Whether the matched picture is strong enough to trust on its own: {P0(a.Guard.DistinctShare)} of the shorter clip's frames are distinct ({P0(0.3)} needed) and {P0(a.Guard.SharedShare)} of those are found in the other clip ({P0(0.5)} needed). Locked-off or flat footage can match a different take, so a match on it is not proof."));
            // The state name is shown lower-cased. Agree is green, Differ and Mixed are amber, and
            // every other state is neutral.
            rows.Add(new TelemetryRow(
                "Audio",
                a.Audio.State.ToString().ToLowerInvariant(),
                TelemetryKind.Flag,
                a.Audio.State == AudioState.Agree ? TelemetryVariant.Good : (a.Audio.State is AudioState.Differ or AudioState.Mixed ? TelemetryVariant.Warn : TelemetryVariant.Neutral),
                $"The audio fingerprint over the frames whose picture matched ({a.Audio.ComparedFrames:N0} compared). Agree: the same recording. Differ or mixed: another recording or an edited mix. Silent or unavailable: no information."));
            // Moves are counted separately, with the noun singular only for exactly one.
            rows.Add(new TelemetryRow(
                "Regions",
                $"{s.TotalRegions} ({s.TotalMoves} {(s.TotalMoves == 1 ? "move" : "moves")})",
                TelemetryKind.Number,
                TelemetryVariant.Neutral,
                "How many stretches the comparison cut the two clips into, and how many of them are moves."));
            // Any demotion at all turns the row amber; only zero is green.
            rows.Add(new TelemetryRow(
                "Demoted matches",
                $"{a.Enforcement.Demoted} ({a.Enforcement.SsimDemoted} by edge check)",
                TelemetryKind.Number,
                a.Enforcement.Demoted > 0 ? TelemetryVariant.Warn : TelemetryVariant.Good,
                "Matches the finer fingerprint, the audio or the edge frames contradicted, shown as Replace. None is the best result."));
            rows.Add(new TelemetryRow(
                "Method",
                a.Report.HashAlgorithm,
                TelemetryKind.Text,
                TelemetryVariant.Neutral,
                "The fingerprints used for this comparison, and the accuracy level."));
        }
        // The offset appears only in Link mode. Zero and positive values get an explicit plus
        // sign, so 0 shows "(+0 f)" and -12 shows "(-12 f)".
        rows.Add(new TelemetryRow(
            "Viewer mode",
            mode + (i.Mode == DecutTransportMode.Link ? $" ({(i.LinkOffsetFrames >= 0 ? "+" : "")}{i.LinkOffsetFrames} f)" : ""),
            TelemetryKind.Flag,
            TelemetryVariant.Neutral,
            "How the two viewers follow each other. Link shows the frame offset that was frozen when it was chosen (B minus A)."));
        return new TelemetryGroup("Comparison", rows);
    }

    private static TelemetryGroup Integrity(DecutAnalysis a)
    {
        // Up to three decimals with trailing zeros dropped, so 23.976 stays "23.976" and 24.000
        // becomes "24".
        static string Fps(double x) => x.ToString("0.###", CultureInfo.InvariantCulture);
        ClipInfo A = a.Report.ClipA;
        ClipInfo B = a.Report.ClipB;
        // There are two tolerances on the frame-rate gap: above 0.01 is amber and above 0.5 is
        // red. For example, 23.976 against 24 is a gap of 0.024 and shows amber, while 25 against
        // 24 shows red.
        bool fpsPair = System.Math.Abs(A.Fps - B.Fps) > 0.01;
        bool fpsBig = System.Math.Abs(A.Fps - B.Fps) > 0.5;
        bool size = A.Width != B.Width || A.Height != B.Height;
        // The codec names are compared ignoring case.
        bool codec = !string.Equals(A.Codec, B.Codec, System.StringComparison.OrdinalIgnoreCase);
        // All six rows are always present, in this order. Audio availability is three-state: null
        // reads "not read" and is not flagged, and the row turns amber only when a side is known
        // to have no track.
        var rows = new List<TelemetryRow>
        {
            new("Frame rate", Fps(A.Fps) + " / " + Fps(B.Fps) + " fps",
                TelemetryKind.Number,
                fpsBig ? TelemetryVariant.Bad : (fpsPair ? TelemetryVariant.Warn : TelemetryVariant.Good),
                "Frame rate of clip A / clip B. Red: they differ by more than half a frame per second, so clip B was re-timed to A's rate by nearest frame and audio was not compared. Amber: a small difference (for example 23.976 and 24). Green: the same."),
            new("Resolution", $"{A.Width}x{A.Height} / {B.Width}x{B.Height}",
                TelemetryKind.Number,
                size ? TelemetryVariant.Warn : TelemetryVariant.Good,
                "Frame size of clip A / clip B. Amber when they differ: the comparison scales both to a small fingerprint, so it still works, but a scaled copy is not an identical file."),
            new("Codec", A.Codec + " / " + B.Codec,
                TelemetryKind.Text,
                codec ? TelemetryVariant.Warn : TelemetryVariant.Neutral,
                "Video codec of clip A / clip B. Amber when they differ, which is normal for an export of a master."),
            new("Bitrate", $"{A.Bitrate:N0} / {B.Bitrate:N0} kbps",
                TelemetryKind.Number,
                TelemetryVariant.Neutral,
                "Average bit rate of clip A / clip B as the file reports it."),
            new("Length", $"{A.FrameCount:N0} / {B.FrameCount:N0} frames",
                TelemetryKind.Number,
                A.FrameCount == B.FrameCount ? TelemetryVariant.Neutral : TelemetryVariant.Warn,
                "Frame count of clip A / clip B. Amber when they differ, so some of one clip has no counterpart."),
            new("Audio tracks",
                (a.Report.AudioAvailableA.HasValue ? (a.Report.AudioAvailableA.Value ? "yes" : "none") : "not read") + " / " + (a.Report.AudioAvailableB.HasValue ? (a.Report.AudioAvailableB.Value ? "yes" : "none") : "not read"),
                TelemetryKind.Flag,
                (a.Report.AudioAvailableA == false || a.Report.AudioAvailableB == false) ? TelemetryVariant.Warn : TelemetryVariant.Neutral,
                "Whether clip A / clip B has an audio track. Amber when one has none: audio cannot be compared.")
        };
        return new TelemetryGroup("Source integrity", rows);
    }

    private static TelemetryGroup Playback(string title, DecutViewerTelemetry v)
    {
        var rows = new List<TelemetryRow>();
        // An unloaded viewer gets its single row and returns early, so it shows no source or
        // shuttle rows.
        if (!v.Loaded)
        {
            rows.Add(new TelemetryRow("Clip", "not loaded", TelemetryKind.Flag, TelemetryVariant.Neutral, "No clip in this viewer."));
            return new TelemetryGroup(title, rows);
        }
        // Delivery is measured only while moving and with both rates positive; the positive target
        // also keeps the ratio below from dividing by zero.
        if (v.Moving && v.TargetFps > 0 && v.DeliveredFps > 0)
        {
            // For example, 22.8 delivered against a target of 24 gives a ratio of 0.95 and shows
            // green. 20.4 against 24 gives 0.85 and shows amber, and 20 against 24 gives about
            // 0.833 and shows red.
            double ratio = v.DeliveredFps / v.TargetFps;
            rows.Add(new TelemetryRow("Delivered",
                F1(v.DeliveredFps) + " of " + v.TargetFps.ToString("0.###", CultureInfo.InvariantCulture) + " fps", TelemetryKind.Number,
                ratio >= 0.95 ? TelemetryVariant.Good : (ratio >= 0.85 ? TelemetryVariant.Warn : TelemetryVariant.Bad),
                "Frames actually shown per second over the last second and a half, against the clip's own rate. Green at 95 % or more, amber from 85 %, red below: the player cannot keep up, and a playback copy will help."));
            // A single late frame in the window is enough to turn the timing row amber, whatever
            // the mean.
            rows.Add(new TelemetryRow("Frame timing",
                $"mean {F1(v.MeanMs)} ms, worst {F1(v.WorstMs)} ms", TelemetryKind.Number,
                v.LateFrames == 0 ? TelemetryVariant.Good : TelemetryVariant.Warn,
                $"How evenly frames were delivered: the average and the longest gap between frames, with {v.LateFrames} of {v.WindowFrames} frames late (more than half a frame over budget). Judder shows as a long worst gap and late frames even when the average rate is right."));
        }
        else
        {
            // While moving without positive rates the row reads "starting"; when not moving it
            // reads "stopped".
            rows.Add(new TelemetryRow("Delivered", v.Moving ? "starting" : "stopped", TelemetryKind.Flag, TelemetryVariant.Neutral,
                "Frame delivery is measured while the clip plays forward."));
        }
        string src = v.UsingCopy ? "playback copy" : "original";
        rows.Add(new TelemetryRow("Playing from", src, TelemetryKind.Flag,
            v.UsingCopy ? TelemetryVariant.Warn : TelemetryVariant.Good,
            v.UsingCopy
                ? "This viewer shows a lighter playback copy (at most 1920 wide, the same frames). The comparison always used the original; judge fine detail and color on the original."
                : (v.HasCopy ? "This viewer shows the original; a playback copy exists and can be switched on." : "This viewer shows the original file.")));
        // The shuttle row appears only while moving and when playback is not plain forward at
        // speed 1 or below without slow mode.
        if (v.Moving && (v.ShuttleSpeed > 1 || v.Reverse || v.Slow))
        {
            rows.Add(new TelemetryRow("Shuttle",
                DecutShuttle.Label(true, v.ShuttleSpeed, v.Reverse, v.Slow), TelemetryKind.Flag, TelemetryVariant.Neutral,
                "The J/K/L shuttle pace: speed and direction."));
        }
        return new TelemetryGroup(title, rows);
    }
}
