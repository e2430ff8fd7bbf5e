using System.Globalization;

namespace SelreRa.Core.Decut;

/// <summary>
/// The settled plan as an edit decision list, non-drop and V only. Each shot gets
/// one record. Each run that nothing in the library could supply, and each shot
/// left without a file, gets one black record.
///
/// Frame convention: record out is exclusive, so at 25 fps a one-frame clip at
/// record frame 26 runs from 00:00:01:01 to 00:00:01:02.
/// </summary>
public static class DecutConformEdl
{
    /// <summary>Non-drop timecode at the given frame rate.</summary>
    public static string FramesToTimecode(long frames, double fps)
    {
        // Round, because a rate such as 24.999999999999996 must read as 25 and
        // not truncate to 24.
        long f = (long)Math.Round(fps);
        if (f < 1) throw new ArgumentOutOfRangeException(nameof(fps), fps, "frame rate must round to at least 1");
        // At 25 fps, frame 3,726 is 149 seconds and 1 frame, which gives 00:02:29:01.
        long ff = frames % f, s = frames / f;
        return $"{Two(s / 3600)}:{Two(s / 60 % 60)}:{Two(s % 60)}:{Two(ff)}";
    }

    static string Two(long n) => n.ToString(CultureInfo.InvariantCulture).PadLeft(2, '0');

    /// <summary>
    /// The reel name a timeline reader keys its media by. It holds ASCII letters
    /// and digits only and at most eight characters, because a reader that maps
    /// reel names onto files may drop a longer or punctuated one.
    /// </summary>
    static string Reel(string path)
    {
        // Taken from the file name without extension, so files that differ only in extension or
        // punctuation share a reel name.
        string s = new string(Path.GetFileNameWithoutExtension(path)
            .Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        // A name with no ASCII letter or digit still gets a non-empty reel.
        if (s.Length == 0) s = "AX";
        // Padding to eight characters keeps the columns of each event line aligned.
        return (s.Length > 8 ? s[..8] : s).PadRight(8);
    }

    /// <param name="choose">Which candidate a shot uses; defaults to the ranking's.</param>
    public static string Write(ConformPlan plan, string title, Func<ConformShot, int>? choose = null)
    {
        SelreRa.Core.Licensing.LicenseSecret.Require("License invalid — cannot export the conformed timeline.");
        ArgumentNullException.ThrowIfNull(plan);
        var lines = new List<string>
        {
            "TITLE: " + title,
            "FCM: NON-DROP FRAME",
            "",
        };
        // Shots and gaps are merged and ordered by start so record numbers follow timeline order.
        var entries = plan.Shots.Select(s => (Start: s.RenderStart, End: s.RenderEnd, Shot: s, Gap: false))
            .Concat(plan.Gaps.Select(g => (Start: g.RenderStart, End: g.RenderEnd, Shot: (ConformShot?)null, Gap: true)))
            .OrderBy(e => e.Start).ToList();
        int record = 1;
        foreach (var e in entries)
        {
            // Render end frames are inclusive, so a shot spanning frames 26 to 26 is one frame
            // long.
            long length = e.End - e.Start + 1;
            string rec = FramesToTimecode(e.Start, plan.RenderFps);
            string rec1 = FramesToTimecode(e.End + 1, plan.RenderFps);
            string n = record.ToString("000", CultureInfo.InvariantCulture);
            // A negative choice marks a shot that was left without a file, and it is written like
            // a gap.
            int wanted = e.Shot != null ? choose?.Invoke(e.Shot) ?? 0 : 0;
            if (e.Gap || wanted < 0)
            {
                // The record frames run straight through with nothing under
                // them — a timeline reader reports the gap itself, which is the
                // point: it is the editor's list of where to look.
                lines.Add($"{n}  BL       V     C        00:00:00:00 {FramesToTimecode(length, plan.RenderFps)} {rec} {rec1}");
                lines.Add(e.Gap
                    ? "* DECUT:CONFORM GAP no source in the pool carries this stretch"
                    : "* DECUT:CONFORM LEFT_WITHOUT_A_FILE the person chose no file for this shot");
            }
            else
            {
                var shot = e.Shot!;
                int pick = choose != null ? choose(shot) : 0;
                // A chosen index out of range falls back to the top-ranked option.
                var o = shot.Options[pick >= 0 && pick < shot.Options.Count ? pick : 0];
                // A source with no known rate is timed at the render's rate.
                double fps = o.SourceFps > 0 ? o.SourceFps : plan.RenderFps;
                string src = FramesToTimecode(o.SourceStartFrame, fps);
                // The source advances at its own rate, not the plan's.
                string srcOut = FramesToTimecode(o.SourceStartFrame + DecutConformVariants.SourceFrames(o, (int)length), fps);
                lines.Add($"{n}  {Reel(o.SourceId)} V     C        {src} {srcOut} {rec} {rec1}");
                double percent = DecutConformVariants.RealTimePercent(o, plan.RenderFps);
                // Speed changes under 0.05 percent are not written, so rounding noise adds no
                // motion effect.
                if (Math.Abs(percent - 100) > 0.05)
                {
                    // The motion effect gives the playback rate in source frames per second, so a
                    // 25 fps source at 50% gives 012.5.
                    lines.Add($"M2   {Reel(o.SourceId)}       {(fps * percent / 100).ToString("000.0", CultureInfo.InvariantCulture)}                {src}");
                }
                if (o.Framing != ConformFraming.Full)
                    lines.Add("* DECUT:CONFORM FRAMING " + o.Framing.ToString().ToUpperInvariant());
                // A rate differing from the render by more than half a frame per second is
                // flagged, as interpreted when the speed changed, otherwise as frame-sampled.
                if (o.SourceFps > 0 && Math.Abs(o.SourceFps - plan.RenderFps) > 0.5)
                    lines.Add("* DECUT:CONFORM SOURCE_RATE "
                        + o.SourceFps.ToString("0.###", CultureInfo.InvariantCulture)
                        + (Math.Abs(percent - 100) > 0.05 ? " INTERPRETED" : " FRAME_SAMPLED"));
                lines.Add("* FROM CLIP NAME: " + Path.GetFileName(o.SourceId));
                lines.Add("* SOURCE FILE: " + o.SourceId);
                lines.Add($"* DECUT:CONFORM COVERAGE {o.Coverage.ToString("0.00", CultureInfo.InvariantCulture)} OPTIONS {shot.Options.Count}"
                    + (o.InProject ? " IN_PROJECT" : ""));
            }
            lines.Add("");
            record++;
        }
        // Lines are joined with a bare line feed whatever the platform.
        return string.Join('\n', lines);
    }
}
