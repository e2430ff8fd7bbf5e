using System.Globalization;

namespace SelreRa.Core.Decut;

public sealed record ConformAdvice(int RecommendedIndex, string Text);

/// <summary>
/// Appraises the copies of one shot and says which to use, reading what each file tells us.
/// It never sees the pictures: <see cref="Appraise"/> takes a function from a source id to
/// the file's facts, so the explanation is testable on its own.
/// </summary>
public static class DecutConformAppraisal
{
    /// <summary>0 to 100 from the pixel count and the codec; available without decoding the picture.</summary>
    public static double Fidelity(ConformFacts f)
    {
        // A zero or missing size counts as one pixel, so the logarithm stays finite and the clamp
        // pins the result to 0.
        double pixels = Math.Max(1.0, (double)f.Width * f.Height);
        // Log scale between 640×360 and 3840×2160, clamped to 0..100: 640×360 or less scores 0, 4K
        // or more scores 100, and 1920×1080 (2,073,600 pixels, nine times the floor) scores ln 9 /
        // ln 36, about 61.
        double resolution = 100.0 * Math.Clamp(Math.Log(pixels / PixelsFloor) / Math.Log(Pixels4K / PixelsFloor), 0, 1);
        double codec = CodecScore(f.Codec, f.BitrateKbps, f.Width, f.Height, f.Fps, f.Profile);
        // Resolution weighs 55 and codec 45; a 1080p ProRes HQ file gives 0.55 × 61.3 + 0.45 × 90,
        // about 74.2.
        return Math.Round(0.55 * resolution + 0.45 * codec, 1);
    }

    /// <summary>0 to 100, by codec: a master codec is 90 to 100, a bit-rich frame codec 75 to 90, a poor or unknown one less.</summary>
    public static double CodecScore(string codec, double bitrateKbps, int width, int height, double fps, string profile = "")
    {
        string c = (codec ?? "").ToLowerInvariant();
        // Within ProRes and DNx a flavour that keeps more is worth more, so the level
        // the probe reports decides; one that does not carry it falls back as before.
        string level = (profile ?? "").Trim().ToLowerInvariant();
        if (c.Contains("prores"))
        {
            // A raw, EXR or DPX name tested lower down never reaches here once the name contains
            // "prores"; the order of these tests decides the family.
            return level switch
            {
                "proxy" => 55,
                "lt" => 70,
                "standard" => 82,
                "hq" => 90,
                "4444" => 96,
                "xq" or "4444 xq" => 100,
                _ => c.Contains("4444") || c.Contains("xq") ? 100 : 90,
            };
        }
        if (c.Contains("dnxh"))
        {
            return level switch
            {
                "dnxhr lb" => 55,
                "dnxhr sq" => 75,
                "dnxhr hq" => 86,
                "dnxhr hqx" => 90,
                "dnxhr 444" => 96,
                _ => 90,
            };
        }
        if (c.Contains("cfhd") || c.Contains("cineform")) return 90;
        // The plain "raw" test matches any codec name containing those letters, so it scores 95
        // before the bitrate ladder is reached.
        if (c.Contains("r3d") || c.Contains("braw") || c.Contains("raw") || c.Contains("exr") || c.Contains("dpx") || c.Contains("jpeg2000") || c.Contains("j2k")) return 95;
        // Bits per pixel per frame; 1920×1080 at 25 fps and 20,000 kb/s gives 20,000,000 /
        // 51,840,000, about 0.39. Any unknown size or fps leaves 0, which scores 40 rather than
        // the 25 given to a measured starved stream.
        double bits = width > 0 && height > 0 && fps > 0 ? bitrateKbps * 1000.0 / (width * (double)height * fps) : 0;
        double h26 = bits >= 0.30 ? 80 : bits >= 0.15 ? 68 : bits >= 0.08 ? 55 : bits >= 0.04 ? 40 : bits > 0 ? 25 : 40;
        if (c.Contains("h264") || c.Contains("avc") || c.Contains("hevc") || c.Contains("h265")) return h26;
        // Older frame codecs never score above 55, however much bitrate they carry.
        if (c.Contains("mpeg2") || c.Contains("mpeg4") || c.Contains("mjpeg")) return Math.Min(h26, 55);
        // An unrecognised codec is capped at 45, so a known master or raw codec always ranks above
        // it.
        return Math.Min(h26, 45);
    }

    // The picture search confirms a match when its fine hash differs from the reference's
    // by at most this many of the 256 bits, so a pick this close to that bar is a coin
    // flip rather than the same picture, and the explanation says so. Taken from the code
    // that decides, so the two agree.
    static readonly int ConfirmBits = new Decut.DecutConformConfirm.Options().ConfirmBits;

    const double PixelsFloor = 230_400;       // 640 x 360
    const double Pixels4K = 8_294_400;        // 3840 x 2160

    /// <summary>Turns options and the file behind each into chips, cautions, and a recommendation in words.</summary>
    /// <param name="exports">How many other files carry this take past each source: a pick that ends where another copy carries on is the middle of a take an edit turns, not an original.</param>
    /// <param name="renderFps">The timeline's rate, to flag a pick whose file fps differ.</param>
    public static IReadOnlyList<AppraisedOption> Appraise(ConformShot shot,
        Func<string, ConformFacts?> facts, IReadOnlyDictionary<string, int>? exports = null, double renderFps = 0)
    {
        var appraised = new List<AppraisedOption>();
        foreach (var o in shot.Options)
        {
            var f = facts(o.SourceId);
            appraised.Add(new AppraisedOption(o, f, f is null ? null : Fidelity(f), new List<string>(), new List<string>()));
        }
        // With no readable file the best fidelity is 0; no option then carries a fidelity, so none
        // gets the "Highest fidelity" tag.
        double bestFidelity = appraised.Where(a => a.Fidelity.HasValue).Select(a => a.Fidelity!.Value).DefaultIfEmpty(0).Max();
        // Area rather than fidelity decides "Lower resolution": a file under half the largest
        // pixel count, such as 1280×720 against 1920×1080, gets the tag.
        double bestArea = appraised.Where(a => a.Facts is not null).Select(a => (double)a.Facts!.Width * a.Facts!.Height).DefaultIfEmpty(0).Max();

        string F(double f) => f.ToString("0.###", CultureInfo.InvariantCulture);

        var result = new List<AppraisedOption>();
        foreach (var a in appraised)
        {
            var tags = new List<string>();
            var cautions = new List<string>();
            if (a.Option.Manual) tags.Add("Adjusted by hand");
            if (a.Option.InProject) tags.Add("In your project");
            // A pick that ends where other files carry on is the middle of a take an
            // edit turned: the picture continues in those files, so it is not an original,
            // whatever its fidelity.
            int carriers = exports is not null && exports.TryGetValue(a.Option.SourceId, out int c) ? c : 0;
            if (carriers > 0)
            {
                tags.Add("Not an original");
                cautions.Add("Made from other footage: across this conform it cuts away where " +
                    carriers.ToString(CultureInfo.InvariantCulture) + " other files carry on (an export of an edit, or a version of a take), so it is not an original.");
            }
            if (a.Option.Lineage == ConformLineage.Continues && appraised.Count > 1)
            {
                // The copy whose take carries on past where another copy cuts away.
                tags.Add("Holds more of the take");
            }
            // A cut-off pick already counted as an export keeps only the export caution, so the
            // same fact is not stated twice.
            if (a.Option.Lineage == ConformLineage.CutOff && carriers == 0)
            {
                cautions.Add("It cuts away where another copy carries on, so it holds only part of the take: it was made from other footage.");
            }
            // The 0.05 tolerance matches the one-decimal rounding in Fidelity, so ties all carry
            // the tag; a lone option never does.
            if (a.Fidelity is { } fid && appraised.Count > 1 && Math.Abs(fid - bestFidelity) < 0.05) tags.Add("Highest fidelity");
            if (a.Facts is not null && bestArea > 0 && appraised.Count > 1 &&
                (double)a.Facts.Width * a.Facts.Height < 0.5 * bestArea)
                tags.Add("Lower resolution");
            // 0.98 is the same bar Advise uses to set partial copies aside, so a caution here
            // means the copy is not a first-choice candidate.
            if (a.Option.Coverage < 0.98)
                cautions.Add("Covers only " + Math.Round(a.Option.Coverage * 100).ToString(CultureInfo.InvariantCulture) + " percent of this shot.");
            if (a.Option.AudioScore is { } score && score < 0.5)
                cautions.Add("Its sound does not match the reference's here (" +
                    Math.Round(score * 100).ToString(CultureInfo.InvariantCulture) + " percent).");
            if (a.Option.Ambiguous)
                cautions.Add("The same file matches this shot at another position too; the sound decides where it starts.");
            if (a.Facts is null) cautions.Add("Its details could not be read, so it cannot be compared for fidelity.");
            if (Unsure(a.Option))
                cautions.Add("At fine detail it differs from the reference more than a true copy usually does (" +
                    a.Option.FineBits.Value.ToString(CultureInfo.InvariantCulture) + " of 256 bits), so compare the two pictures before you use it.");
            if (a.Option.Found == ConformFound.Picture) tags.Add("Found by picture");
            if (a.Option.PlacedBySound) tags.Add("Placed by sound");
            if (a.Option.NudgedFrames is not null) tags.Add("Retimed by movement");
            if (a.Option.Box is { } b)
            {
                tags.Add("Reframed");
                cautions.Add("The edit shows part of this file's picture (a punch-in or a move): " +
                    Math.Round(b.W * 100).ToString(CultureInfo.InvariantCulture) + " percent of its width, from " +
                    Math.Round(b.X * 100).ToString(CultureInfo.InvariantCulture) + " percent across and " +
                    Math.Round(b.Y * 100).ToString(CultureInfo.InvariantCulture) + " percent down. The Premiere XML and FCPXML exports carry this scale and position (an EDL cannot); check it against the reference in your editor.");
            }
            // The doubt belongs to the shot, but only its first option, taken as the leading
            // match, carries the caution.
            if (shot.Doubtful && shot.Options.Count > 0 && a.Option == shot.Options[0])
                cautions.Add("Doubtful: " + (
                    a.Option.Found == ConformFound.Picture && a.Option.MotionScore is null
                        ? "the picture search placed this by its look alone, because the picture's movement does not single out one moment"
                        : "it differs from the reference more than a true copy usually does and no movement confirms it") + ", so compare the two pictures before you use it.");
            // Playback speed: a pick whose file fps differ from the timeline's either plays
            // in real time or frame for frame at another speed; say which of the two it is.
            if (renderFps > 0 && a.Option.SourceFps > 0 && Math.Abs(a.Option.SourceFps - renderFps) > 0.5)
            {
                double pct = DecutConformVariants.RealTimePercent(a.Option, renderFps);
                // Within 0.05 of 100 percent the file plays in real time, so only its source rate
                // is noted; otherwise its speed is given, for example 30 fps played frame for
                // frame on a 24 fps timeline would read as 80 percent.
                if (Math.Abs(pct - 100) <= 0.05)
                {
                    tags.Add("From " + F(a.Option.SourceFps) + " fps");
                }
                else
                {
                    tags.Add("Plays at " + Math.Round(pct).ToString(CultureInfo.InvariantCulture) + "%");
                    cautions.Add("The edit plays this " + F(a.Option.SourceFps) + " fps file frame for frame at " + F(renderFps) +
                        " fps (" + Math.Round(pct).ToString(CultureInfo.InvariantCulture) +
                        " percent speed, as Interpret Footage does). The EDL carries the speed; in an XML, FCPXML, OTIO or AAF timeline set the clip's speed to " +
                        Math.Round(pct).ToString(CultureInfo.InvariantCulture) +
                        " percent, or interpret the file at " + F(renderFps) + " fps.");
                }
            }
            // How big the picture is in the frame: the file's whole frame at 100 percent
            // size, or scaled to fit or to fill the timeline frame.
            if (a.Option.Framing == ConformFraming.OneToOne)
            {
                tags.Add("At 100% size");
                cautions.Add("The edit shows this file at 100 percent size, centered in the frame, not scaled to it. In your editor keep its scale at 100 percent (Scale to Frame Size off); the exported timeline has the reference's frame size.");
            }
            else if (a.Option.Framing == ConformFraming.Fit)
            {
                tags.Add("Fit, with bars");
                cautions.Add("The edit shows this file scaled to fit the frame, with bars; set it to fit in your editor.");
            }
            else if (a.Option.Framing == ConformFraming.Fill)
            {
                tags.Add("Fill, cropped");
                cautions.Add("The edit shows this file scaled to fill the frame, its overflow cropped; set it to fill in your editor.");
            }
            // A still picture carries no movement, so the same picture is found at many moments
            // in the take; unless the sound pins one of them, the pick gets a caution. A picture
            // with little detail reads the same whatever it shows, so where the fine check could
            // not be read its pick carries the weakness too.
            if (shot.StillPicture)
            {
                tags.Add("Still picture");
                // A sound score of 0.5 or more pins the start, so only a still pick without
                // matching sound is warned about.
                if (a.Option.AudioScore is not { } streamScore || streamScore < 0.5)
                    cautions.Add("The picture does not move here, so the same picture is found at many places in the take and the picture alone cannot say which one the edit used. Check the start against the reference in the viewers, or let the sound decide.");
            }
            if (shot.PlainPicture)
            {
                tags.Add("Plain picture");
                if (a.Option.FineBits is null)
                    cautions.Add("The picture here has little detail, so a match is weak evidence; it could not be checked at fine detail.");
            }
            // The record is copied with the new lists, so the lists built in the first pass are
            // never changed.
            result.Add(a with { Tags = tags, Cautions = cautions });
        }
        return result;
    }

    /// <summary>The recommended copy and why: fidelity wins within 10 percent; an in-project copy or the preferred path breaks a near tie.</summary>
    public static ConformAdvice Advise(IReadOnlyList<AppraisedOption> options)
    {
        // Returns -1 when there is nothing to recommend; callers must not index with it.
        if (options.Count == 0) return new(-1, "No source in the pool carries this shot.");
        // A hand-adjusted option always wins over every automatic rule below.
        int man = options.ToList().FindIndex(o => o.Option.Manual);
        if (man >= 0)
        {
            // The matched copy of the same file is in the list too: offer it back, so
            // retrying by hand does not lose the comparison.
            var match = options.Select(a => a.Option).FirstOrDefault(x => !x.Manual && x.SourceId == options[man].Option.SourceId);
            string fine = (match?.FineBits is { } mf ? " (the match: " + mf.ToString(CultureInfo.InvariantCulture) +
                " at the copy's frame " + match.SourceStartFrame.ToString(CultureInfo.InvariantCulture) + ")" : "");
            // At or under ConfirmBits the adjusted pick counts as the same picture; more than 2
            // bits further from the reference than the automatic match means it is the same
            // picture, but not as close.
            string verdict = (options[man].Option.FineBits is { } af
                ? " At fine detail it is " + af.ToString(CultureInfo.InvariantCulture) + " of 256 bits from the reference" + fine + (af <= ConfirmBits ? (match?.FineBits is { } mb && af > mb + 2 ? ": the same picture, further from the reference than the match." : ".") : ": not the same picture, check it in the Overlay.")
                : " It could not be measured at fine detail.");
            return new(man, "Adjusted by hand: " + Name(options[man].Option.SourceId) + "." + verdict +
                " The matched copies are kept below; choose one to go back to the match.");
        }
        if (options.Count == 1)
        {
            string note = "Only one file carries this shot: " + Name(options[0].Option.SourceId) +
                (options[0].Option.InProject ? ", which your project already uses." : ".");
            if (options[0].Option.AudioScore is { } aonly && aonly < 0.5)
                note += " Its sound does not match the reference's here, so compare the two pictures before you trust this match.";
            if (options[0].Tags.Contains("Not an original") || options[0].Option.Lineage == ConformLineage.CutOff)
                note += " It is not an original: it was made from other footage, and the original of this shot is not among the sources (or did not match).";
            if (Unsure(options[0].Option))
                note += " It is not confirmed at fine detail, so compare the two pictures before you use it.";
            return new(0, note);
        }
        var candidates = Enumerable.Range(0, options.Count)
            .Where(i => options[i].Option.Coverage >= 0.98 && (options[i].Option.AudioScore is null || options[i].Option.AudioScore >= 0.5)).ToList();
        if (candidates.Count == 0) candidates = Enumerable.Range(0, options.Count).ToList();
        // A file whose take stops is not an original, whatever its pixels say. Prefer the
        // candidates that carry the shot out: where some do, the partial takes are set aside;
        // where every candidate is partial the strongest one is still offered.
        var cutOff = candidates.Where(i => options[i].Option.Lineage == ConformLineage.CutOff || options[i].Tags.Contains("Not an original")).ToList();
        int cutOffCount = 0;
        // Cut-off copies are dropped only when some candidate remains, so a shot carried by
        // partial copies alone still gets a recommendation.
        if (cutOff.Count > 0 && cutOff.Count < candidates.Count)
        {
            cutOffCount = cutOff.Count;
            candidates = candidates.Where(i => !cutOff.Contains(i)).ToList();
        }
        // Picks the fine check did not confirm sit behind those it did, where some are
        // confirmed; the confirmed ones keep the fidelity comparison.
        var unsure = candidates.Where(i => Unsure(options[i].Option)).ToList();
        int surer = 0;
        // Unconfirmed picks are set aside under the same rule: only when a confirmed candidate
        // remains.
        if (unsure.Count > 0 && unsure.Count < candidates.Count)
        {
            surer = unsure.Count;
            candidates = candidates.Where(i => !unsure.Contains(i)).ToList();
        }
        var fidelityCandidates = candidates.Where(i => options[i].Fidelity.HasValue).ToList();
        if (fidelityCandidates.Count == 0)
            return new(candidates[0], "The file details could not be read, so these copies cannot be compared for fidelity. The first is the best match by picture and sound.");
        double top = fidelityCandidates.Max(i => options[i].Fidelity!.Value);
        // Any copy at 90 percent or more of the top fidelity counts as a near tie; with a top of
        // 80, everything from 72 upward qualifies.
        var near = fidelityCandidates.Where(i => options[i].Fidelity!.Value >= 0.9 * top).ToList();
        // Among near ties, a copy in the project comes first, then the lower root rank, then
        // fidelity, then the file name in ordinal order, so the result is the same on every run.
        int chosen = near.OrderByDescending(i => options[i].Option.InProject).ThenBy(i => options[i].Option.RootRank)
            .ThenByDescending(i => options[i].Fidelity!.Value).ThenBy(i => Name(options[i].Option.SourceId), StringComparer.Ordinal).First();
        // Best is the highest fidelity alone; when chosen differs, the text explains which
        // tie-break won.
        int best = fidelityCandidates.OrderByDescending(i => options[i].Fidelity!.Value).First();
        var pick = options[chosen];
        string file = Name(pick.Option.SourceId) + (pick.Facts is null ? "" :
            " (" + pick.Facts.Width.ToString(CultureInfo.InvariantCulture) + "×" + pick.Facts.Height.ToString(CultureInfo.InvariantCulture) + ", " + pick.Facts.Codec + ")");
        string why;
        if (chosen == best)
            why = "it is the highest fidelity of the " + fidelityCandidates.Count.ToString(CultureInfo.InvariantCulture) + " copies" +
                (fidelityCandidates.Count >= candidates.Count ? " that carry this shot" : " whose details could be read (" + candidates.Count.ToString(CultureInfo.InvariantCulture) + " carry this shot)") +
                (pick.Option.InProject ? ", and your project already uses it" : "") + ".";
        else if (pick.Option.InProject)
            why = "your project already uses it, and it is within 10 percent of the best fidelity (" + Name(options[best].Option.SourceId) + "), so the timeline adds no new clip.";
        else why = "it is within 10 percent of the best fidelity (" + Name(options[best].Option.SourceId) + ") and sits on your preferred drive.";
        // Options left out only for partial coverage or mismatched sound; cut-off and unconfirmed
        // copies are counted in their own notes.
        int other = options.Count - candidates.Count - cutOffCount - surer;
        string otherNote = (other > 0 ? " " + other.ToString(CultureInfo.InvariantCulture) + " other file" + (other == 1 ? "" : "s") + " carry only part of the shot or have different sound." : "") +
            (surer > 0 ? " " + surer.ToString(CultureInfo.InvariantCulture) + " other cop" + (surer == 1 ? "y does" : "ies do") + " not match the reference clearly at fine detail." : "") +
            (cutOffCount > 0 ? " " + cutOffCount.ToString(CultureInfo.InvariantCulture) + " other cop" + (cutOffCount == 1 ? "y was" : "ies were") + " made from this footage (it cuts away where this file carries on), so " + (cutOffCount == 1 ? "it is" : "they are") + " not recommended, whatever " + (cutOffCount == 1 ? "its" : "their") + " fidelity." : "");
        string audioNote = pick.Option.AudioScore is { } psc && psc < 0.5
            ? " Its sound does not match the reference's here, so compare the two pictures before you trust this match."
            : "";
        return new(chosen, "Recommended: " + file + ": " + why + otherNote + audioNote);
    }

    /// <summary>
    /// An unmeasured fine check is not unsure: only a measured distance above the confirmation bar
    /// counts.
    /// </summary>
    static bool Unsure(ConformOption o) => o.FineBits is { } fine && fine > ConfirmBits;

    static string Name(string path) => Path.GetFileName(path);

    /// <summary>Whether the picture confirmed this match: the same pixels at fine detail (when measured), enough movement, or a placement by sound.</summary>
    public static bool PictureSettles(ConformOption o)
    {
        // A still picture carries no movement, so the fine check alone can confirm it.
        if (o.FineBits is int fine && fine <= ConfirmBits) return true;
        // Otherwise a movement score of at least 0.35 or a placement by sound settles the match; a
        // measured distance above the bar does not by itself rule either out.
        return o.MotionScore is >= 0.35 || o.PlacedBySound;
    }

    /// <summary>"1920×1080  ·  prores_ks 4444  ·  23.976 fps  ·  142 Mb/s  ·  29.8 GB", only the facts the probe read.</summary>
    public static string Describe(ConformFacts f)
    {
        string detail = f.Width > 0 ? f.Width.ToString(CultureInfo.InvariantCulture) + "×" + f.Height.ToString(CultureInfo.InvariantCulture) : "unknown size";
        // From 10 Mb/s upward whole megabits are shown, below that one decimal: 142,000 kb/s reads
        // "142 Mb/s" and 8,500 kb/s reads "8.5 Mb/s".
        string bits = f.BitrateKbps > 0 ? (f.BitrateKbps >= 10_000 ? (f.BitrateKbps / 1000.0).ToString("0", CultureInfo.InvariantCulture) : (f.BitrateKbps / 1000.0).ToString("0.#", CultureInfo.InvariantCulture)) + " Mb/s" : "";
        // Binary units: from 1 GiB the size shows in GB with one decimal, below that in whole MB;
        // a zero size reads "0 MB".
        string size = f.SizeBytes >= 1_073_741_824 ? (f.SizeBytes / 1_073_741_824.0).ToString("0.0", CultureInfo.InvariantCulture) + " GB" : (f.SizeBytes / 1_048_576.0).ToString("0", CultureInfo.InvariantCulture) + " MB";
        string codec = string.IsNullOrEmpty(f.Profile) ? f.Codec : f.Codec + " " + f.Profile;
        // Empty fields, such as an unknown fps or bitrate, are left out so no separator stands
        // alone.
        return string.Join("  ·  ", new[] { detail, codec, f.Fps > 0 ? f.Fps.ToString("0.###", CultureInfo.InvariantCulture) + " fps" : "", bits, size }.Where(x => !string.IsNullOrEmpty(x)));
    }
}
