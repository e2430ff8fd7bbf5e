/*
 * Turns a conform plan into one timeline of clips and gaps, then writes that timeline as XMEML, as
 * FCPXML (plain or inside a bundle directory), or as OpenTimelineIO JSON text. Build comes first.
 * It asks the caller which option each shot uses and what is known about each source, and returns
 * a ConformTimeline whose record ranges are end-exclusive frames on the render grid. Each writer
 * then walks the timeline's clips and gaps. The writers share Rate, TimecodeFrames, Place and Url,
 * so frame rates, source timecode offsets, framing and file locations come out the same way in
 * every format. The class holds no state between calls.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using SelreRa.Core.Licensing;

namespace SelreRa.Core.Decut;

/// <summary>
/// Writes a conform as editor-openable timelines: Final Cut Pro 7 XML (XMEML), FCPXML and .fcpxmld bundles,
/// and OpenTimelineIO JSON. Pure string building, with no editing application's library involved.
/// </summary>
public static class DecutConformFormats
{
    /// <summary>Deviation from 100 % speed, in percent, up to which a clip still counts as real time.</summary>
    public const double SpeedTolerancePercent = 0.5;

    /// <summary>The rate an NLE's timebase/ntsc pair actually denotes, and whether it is the 1001 family.</summary>
    public static (int TimebaseFps, bool Ntsc) Rate(double fps)
    {
        // Rounds to the whole-number timebase and flags the rate as NTSC when it lies within 0.02
        // of nominal × 1000/1001. For 29.97, nominal 30 gives 29.97003, so NTSC is true. For 24
        // the NTSC rate is 23.976, which is 0.024 away, so NTSC stays false. For 25 the gap is
        // 0.025, also false.
        int nominal = (int)Math.Round(fps);
        return (nominal, Math.Abs(fps - nominal * 1000.0 / 1001.0) < 0.02);
    }

    /// <summary>
    /// Turns a conform plan and the option chosen for each shot into a timeline of clips and gaps on the
    /// render's frame grid. Shots without a valid choice, and stretches no source covers, become gaps.
    /// </summary>
    public static ConformTimeline Build(
        ConformPlan plan,
        string title,
        Func<int, int> choose,
        Func<string, ConformFacts> facts,
        (int Width, int Height)? renderSize = null)
    {
        // Set once any chosen option needs placing against the render frame; it decides below
        // whether the sequence takes the render size.
        bool manualCrop = false;
        var clips = new List<ConformTimelineClip>();
        var gaps = new List<ConformTimelineGap>();
        foreach (var gap in plan.Gaps)
        {
            // Plan ranges are inclusive and timeline ranges are end-exclusive. A stretch with
            // RenderStart 10 and RenderEnd 19 becomes record 10 to 20, which is ten frames.
            gaps.Add(new ConformTimelineGap(gap.RenderStart, gap.RenderEnd + 1, "No source in the pool carries this stretch."));
        }

        // Starts at zero so the first chosen source with known facts sets the size. With no such
        // source the sequence stays 0 × 0, and the writers replace that with 1920 × 1080.
        int seqW = 0, seqH = 0;
        for (int i = 0; i < plan.Shots.Count; i++)
        {
            var shot = plan.Shots[i];
            // choose returns an index into this shot's options. Any value outside 0..Count-1, such
            // as -1, turns the whole shot into a gap instead of a clip.
            int pick = choose(i);
            if (pick < 0 || pick >= shot.Options.Count)
            {
                gaps.Add(new ConformTimelineGap(shot.RenderStart, shot.RenderEnd + 1, "No file chosen for this shot."));
                continue;
            }

            var opt = shot.Options[pick];
            // facts may return null for a source. The clip keeps the null, and the size comparison
            // below skips it.
            var meta = facts(opt.SourceId);

            // Source in is the option's start frame, and source out adds the frame count
            // DecutConformVariants.SourceFrames gives for this shot. ShotNumber is 1-based (i +
            // 1). A box equal to PictureBox.Whole is stored as null, so only a real crop reaches
            // Place.
            clips.Add(new ConformTimelineClip(shot.RenderStart, shot.RenderEnd + 1, opt.SourceId, opt.SourceStartFrame,
                opt.SourceStartFrame + DecutConformVariants.SourceFrames(opt, shot.Frames),
                meta, i + 1, opt.Framing, opt.Box is { } box && box != PictureBox.Whole ? box : null,
                DecutConformVariants.RealTimePercent(opt, plan.RenderFps)));

            // Anything but a plain fit, or a drawn crop box, is placed against the render's frame.
            manualCrop |= opt.Framing != ConformFraming.Fit || (opt.Box is { } drawn && drawn != PictureBox.Whole);

            // Areas are compared as long so large width × height products cannot overflow int. On
            // equal areas the earlier source keeps the size.
            if (meta is not null && (long)meta.Width * meta.Height > (long)seqW * seqH)
            {
                seqW = meta.Width;
                seqH = meta.Height;
            }
        }

        // Otherwise the sequence takes the size of the largest chosen source.
        if (manualCrop && renderSize is { Width: > 0, Height: > 0 })
        {
            seqW = renderSize.Value.Width;
            seqH = renderSize.Value.Height;
        }

        // Clips and gaps are each sorted by record start, and XMEML writes clips in exactly this
        // order.
        return new ConformTimeline(
            title,
            plan.RenderFps,
            plan.RenderFrames,
            seqW,
            seqH,
            clips.OrderBy(x => x.RecordStart).ToList(),
            gaps.OrderBy(x => x.RecordStart).ToList());
    }

    private static string Url(string path)
    {
        string full = Path.GetFullPath(path);
        return "file://localhost" + string.Join("/", full.Split('/').Select(seg => Uri.EscapeDataString(seg)));
    }

    /// <summary>Deterministic per-file asset UID (stable across exports of the same source set).</summary>
    internal static string AssetUid(string path)
    {
        // Hashes the UTF-8 full path with SHA-256, so the same path always yields the same UID and
        // relative spellings of one file agree. The high nibble of byte 6 is then set to 5 and the
        // top two bits of byte 8 to binary 10, and the first 16 bytes become the Guid.
        byte[] bytes = SHA256.HashData(global::System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(path)));
        bytes[6] = (byte)((bytes[6] & 0x0F) | 0x50); // version 5
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        return new Guid(bytes.AsSpan(0, 16)).ToString("D");
    }

    /// <summary>Scale and offset that place one clip in the sequence, or null when a size is unknown.</summary>
    public static ConformPlacement? Place(ConformTimelineClip c, int seqW, int seqH)
    {
        // Missing facts count as size 0, so a clip without facts, or an unsized sequence, yields
        // null and no placement is written.
        int srcW = c.Facts?.Width ?? 0, srcH = c.Facts?.Height ?? 0;
        if (srcW <= 0 || srcH <= 0 || seqW <= 0 || seqH <= 0)
            return null;
        // fit scales the whole source to lie inside the sequence, and fill scales it to cover the
        // sequence. A 1920 × 1080 source in a 1080 × 1920 sequence gets fit = min(0.5625, 1.778) =
        // 0.5625 and fill = 1.778.
        double fit = Math.Min((double)seqW / srcW, (double)seqH / srcH);
        double fill = Math.Max((double)seqW / srcW, (double)seqH / srcH);
        // Box coordinates are fractions of the source frame. With srcW 3840, seqW 1920 and a box
        // at X 0.5, W 0.5, s = 1920 / 1920 = 1, and the box centre 0.75 gives Dx = (0.5 − 0.75) ×
        // 3840 × 1 = −960 pixels. fit travels along in the placement for FcpXml to divide by.
        if (c.Box is { W: > 0, H: > 0 } box)
        {
            // The box's width fills the sequence and its centre moves to the middle.
            double s = seqW / (box.W * srcW);
            return new ConformPlacement(s,
                (0.5 - (box.X + box.W / 2)) * srcW * s,
                (0.5 - (box.Y + box.H / 2)) * srcH * s,
                fit);
        }

        // Without a box there is no offset. OneToOne keeps source pixels, Fill uses fill, and
        // every other framing, Fit included, uses fit.
        double scale = c.Framing switch { ConformFraming.OneToOne => 1.0, ConformFraming.Fill => fill, _ => fit };
        return new ConformPlacement(scale, 0.0, 0.0, fit);
    }

    /// <summary>
    /// Frame count of an NLE timecode string, plus whether it is drop-frame (a semicolon at 30 or 60 fps).
    /// </summary>
    public static (long Frames, bool DropFrame) TimecodeFrames(string? tc, double fps)
    {
        // Blank input or a non-positive rate gives zero frames, which callers treat as a start at
        // 00:00:00:00.
        if (string.IsNullOrWhiteSpace(tc) || fps <= 0)
            return (0, false);
        var parts = tc.Trim().Split(':', ';', '.', ',');
        // Any of the four separators is accepted, and the string must split into exactly four
        // parts of plain digits. NumberStyles.None rejects signs and spaces, and numbers too large
        // for int fail TryParse, so each of these cases gives zero frames.
        if (parts.Length != 4 || !parts.All(x => int.TryParse(x, NumberStyles.None, CultureInfo.InvariantCulture, out _)))
            return (0, false);
        int hh = int.Parse(parts[0], CultureInfo.InvariantCulture), mm = int.Parse(parts[1], CultureInfo.InvariantCulture);
        int ss = int.Parse(parts[2], CultureInfo.InvariantCulture), ff = int.Parse(parts[3], CultureInfo.InvariantCulture);
        int nominal = (int)Math.Round(fps);
        // Drop-frame needs a semicolon anywhere in the string and a nominal rate of 30 or 60. At
        // other rates a semicolon is read as non-drop.
        bool drop = tc.Contains(';') && (nominal == 30 || nominal == 60);
        // Counts at the nominal rate first: 01:00:00:00 at 29.97 gives 3600 × 30 = 108000.
        long frames = (((long)hh * 60 + mm) * 60 + ss) * nominal + ff;
        if (drop)
        {
            // Drop-frame skips nominal/15 frame numbers (2 at 30, 4 at 60) every minute except
            // each tenth minute. For 01:00:00;00 at 29.97, 60 minutes minus 6 tenth minutes leaves
            // 54, so 108000 − 2 × 54 = 107892.
            int dropped = nominal / 15;
            long totalMins = (long)hh * 60 + mm;
            frames -= dropped * (totalMins - totalMins / 10);
        }
        return (frames, drop);
    }

    // ── XMEML ───────────────────────────────────────────────────────────────

    private static string I(long n) => n.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Rounds to six decimals and drops trailing zeros in invariant culture, so 1.5 prints as 1.5
    /// and 100.0 as 100.
    /// </summary>
    private static string D(double v) => Math.Round(v, 6).ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>Frames as an hh:mm:ss:ff timecode at a whole-number timebase.</summary>
    private static string Tc(long frames, int timebase)
    {
        // Hours are not wrapped at 24. With timebase 25, 90061 frames gives ff 11 and 3602 whole
        // seconds, so the result is 01:00:02:11.
        long f = frames % timebase, total = frames / timebase;
        return $"{total / 3600:00}:{(total / 60) % 60:00}:{total % 60:00}:{f:00}";
    }

    /// <summary>The XMEML rate block: the whole-number timebase plus the NTSC flag.</summary>
    private static XElement RateEl(double fps)
    {
        var (tb, ntsc) = Rate(fps);
        return new XElement("rate", new XElement("timebase", I(tb)),
            new XElement("ntsc", ntsc ? "TRUE" : "FALSE"));
    }

    private static XElement TimecodeEl(ConformFacts? f, double ffps)
    {
        // frames is only positive when the source timecode parsed, so the raw trimmed string is
        // written only then. Anything unparsable, or a start at zero, falls back to 00:00:00:00.
        // The DF/NDF flag follows the drop-frame test, read at the file's own rate.
        var (frames, drop) = TimecodeFrames(f?.Timecode, ffps);
        string tc = frames > 0 && f!.Timecode!.Trim() is { } raw ? raw : "00:00:00:00";
        var el = new XElement("timecode", RateEl(ffps), new XElement("string", tc), new XElement("frame", I(frames)),
            new XElement("displayformat", drop ? "DF" : "NDF"));
        // A reel name is written only when the facts carry a non-empty one.
        if (!string.IsNullOrEmpty(f?.Reel))
            el.Add(new XElement("reel", new XElement("name", f!.Reel)));
        return el;
    }

    private static XElement Param(string id, string name, object value, string? min = null, string? max = null)
    {
        // valuemin and valuemax are emitted as a pair, and only when min is given. value takes
        // either a string or nested elements, as the Center parameter does.
        var p = new XElement("parameter", new XAttribute("authoringApp", "PremierePro"),
            new XElement("parameterid", id), new XElement("name", name));
        if (min is not null)
            p.Add(new XElement("valuemin", min), new XElement("valuemax", max!));
        p.Add(new XElement("value", value));
        return p;
    }

    /// <summary>
    /// Scale is written in percent, so a placement scale of 0.5 becomes 50. The centre is the pixel
    /// offset over twice the sequence dimension: Dx −960 in a 1920-wide sequence gives horiz −0.25.
    /// </summary>
    private static XElement BasicMotion(ConformPlacement p, int seqW, int seqH) => new("filter", new XElement("effect",
        new XElement("name", "Basic Motion"), new XElement("effectid", "basic"), new XElement("effectcategory", "motion"),
        new XElement("effecttype", "motion"), new XElement("mediatype", "video"),
        Param("scale", "Scale", D(p.Scale * 100), "0", "1000"),
        Param("center", "Center", new object[] { new XElement("horiz", D(p.Dx / (2.0 * seqW))), new XElement("vert", D(p.Dy / (2.0 * seqH))) })));

    /// <summary>
    /// Constant speed only: variablespeed 0, no reverse and no frame blending, with the speed
    /// percent written as given.
    /// </summary>
    private static XElement TimeRemap(double percent) => new("filter", new XElement("effect",
        new XElement("name", "Time Remap"), new XElement("effectid", "timeremap"), new XElement("effectcategory", "motion"),
        new XElement("effecttype", "motion"), new XElement("mediatype", "video"),
        Param("variablespeed", "variablespeed", "0", "0", "1"), Param("speed", "speed", D(percent), "-100000", "100000"),
        Param("reverse", "reverse", "FALSE"), Param("frameblending", "frameblending", "FALSE")));

    public static string Xmeml(ConformTimeline t)
    {
        // Each export entry point passes the licence gate before any output is built.
        LicenseSecret.Require("License invalid — cannot export the conformed timeline.");
        var (tb, ntsc) = Rate(t.Fps);
        // An unsized timeline (0 × 0 from Build) is written as 1920 × 1080, and placement below
        // uses the same fallback.
        int w = t.Width > 0 ? t.Width : 1920, h = t.Height > 0 ? t.Height : 1080;

        // fileIds gives each source path a stable id (file-1, file-2 and so on) in first-use
        // order. declared records which paths already have a full file element.
        var fileIds = new Dictionary<string, string>(StringComparer.Ordinal);
        var declared = new HashSet<string>(StringComparer.Ordinal);
        XElement FileEl(ConformTimelineClip c)
        {
            if (!fileIds.TryGetValue(c.SourcePath, out var fid))
                fileIds[c.SourcePath] = fid = "file-" + (fileIds.Count + 1);
            // Only the first reference to a path carries name, pathurl, rate, duration, timecode
            // and media. That first reference is the first video clipitem using the path. Every
            // later reference, including that clip's own audio items, is an id-only file element
            // pointing back to it.
            if (!declared.Add(c.SourcePath))
                return new XElement("file", new XAttribute("id", fid));
            var f = c.Facts;
            double ffps = f is { Fps: > 0 } ? f.Fps : t.Fps;
            // File length in frames at the file's rate: duration × fps when the duration is known,
            // otherwise the clip's source out frame.
            long ffrm = f is { DurationSeconds: > 0 } ? (long)Math.Round(f.DurationSeconds * ffps) : c.SourceOut;
            var media = new XElement("media", new XElement("video", new XElement("samplecharacteristics", RateEl(ffps),
                new XElement("width", I(f?.Width ?? w)), new XElement("height", I(f?.Height ?? h)))));
            // An audio block is declared only for sources reporting channels, and a missing sample
            // rate is written as 48000.
            if (f is { AudioChannels: > 0 })
            {
                media.Add(new XElement("audio", new XElement("samplecharacteristics", new XElement("depth", "16"),
                    new XElement("samplerate", I(f.AudioRate > 0 ? f.AudioRate : 48000))),
                    new XElement("channelcount", I(f.AudioChannels))));
            }
            return new XElement("file", new XAttribute("id", fid), new XElement("name", Path.GetFileName(c.SourcePath)),
                new XElement("pathurl", Url(c.SourcePath)), RateEl(ffps), new XElement("duration", I(ffrm)),
                TimecodeEl(f, ffps), media);
        }

        // Audio tracks are capped at two. The count is the largest min(2, channels) over all
        // clips, so it is 0, 1 or 2, and with no clips there are none.
        int maxAudio = t.Clips.Count == 0 ? 0 : t.Clips.Max(c => Math.Min(2, c.Facts?.AudioChannels ?? 0));
        var video = new XElement("track");
        var audioTracks = Enumerable.Range(0, maxAudio).Select(_ => new XElement("track")).ToList();
        int counter = 0;
        foreach (var c in t.Clips)
        {
            // counter is 1-based and equals this clip's position on the single video track, which
            // the link clipindex below relies on.
            counter++;
            string vid = "clipitem-v" + counter;
            var f = c.Facts;
            double ffps = f is { Fps: > 0 } ? f.Fps : t.Fps;
            long fileDur = f is { DurationSeconds: > 0 } ? (long)Math.Round(f.DurationSeconds * ffps) : c.SourceOut;
            // A clip counts as retimed only beyond ±0.5 % of 100 % (SpeedTolerancePercent). Within
            // that band it is written at normal speed.
            bool retimed = Math.Abs(c.SpeedPercent - 100) > DecutConformFormats.SpeedTolerancePercent;
            // Retimed in, out and duration are expressed in frames of the retimed media. At 200 %
            // speed tf is 0.5, so SourceIn 100 becomes in 50, out is in plus the record length (50
            // frames gives 100), and a 1000-frame file gets duration 500.
            double tf = retimed ? 100.0 / c.SpeedPercent : 1.0;
            long inFrame = retimed ? (long)Math.Round(c.SourceIn * tf) : c.SourceIn;
            long outFrame = retimed ? inFrame + (c.RecordEnd - c.RecordStart) : c.SourceOut;
            long durFrame = retimed ? (long)Math.Round(fileDur * tf) : fileDur;

            // Shared by the video item and its audio items, so all of them carry the same
            // duration, rate, record range and source range.
            XElement CliEl(string id, string name)
            {
                var el = new XElement("clipitem", new XAttribute("id", id), new XElement("name", name),
                    new XElement("enabled", "TRUE"),
                    new XElement("duration", I(durFrame)),
                    RateEl(ffps), new XElement("start", I(c.RecordStart)), new XElement("end", I(c.RecordEnd)),
                    new XElement("in", I(inFrame)), new XElement("out", I(outFrame)));
                return el;
            }

            var cli = CliEl(vid, Path.GetFileName(c.SourcePath));
            cli.Add(FileEl(c));

            // Basic Motion is added only when Place returns a placement and IsIdentityFor does not
            // report it as identity for these sizes. A clip without sized facts gets none.
            var place = Place(c, w, h);
            if (place is not null && !place.IsIdentityFor(c.Facts?.Width ?? w, c.Facts?.Height ?? h, w, h))
                cli.Add(BasicMotion(place, w, h));
            // Time Remap carries the actual percent, while the in and out values above are already
            // in retimed frames.
            if (retimed)
                cli.Add(TimeRemap(c.SpeedPercent));

            int audioChannels = Math.Min(2, c.Facts?.AudioChannels ?? 0);
            for (int ch = 0; ch < maxAudio; ch++)
            {
                // A mono clip fills only the first audio track, and a stereo clip fills both.
                if (ch >= audioChannels)
                    continue;
                var aid = "clipitem-a" + (ch + 1) + "-" + counter;
                var ecli = CliEl(aid, Path.GetFileName(c.SourcePath));
                ecli.Add(FileEl(c));
                ecli.Add(new XElement("sourcetrack", new XElement("mediatype", "audio"), new XElement("trackindex", I(ch + 1))));
                // Each audio item links back to its video item by its index on the video track, and
                // the video item below links to each audio item by its index on that audio track.
                ecli.Add(new XElement("link", new XElement("linkclipref", cli.Attribute("id")!.Value),
                    new XElement("mediatype", "video"), new XElement("trackindex", "1"), new XElement("clipindex", I(counter))));
                // Adding the item before counting makes the count below equal this item's 1-based
                // position on its audio track.
                audioTracks[ch].Add(ecli);
                cli.Add(new XElement("link", new XElement("linkclipref", aid), new XElement("mediatype", "audio"),
                    new XElement("trackindex", I(ch + 1)), new XElement("clipindex", I(audioTracks[ch].Elements().Count()))));
            }
            video.Add(cli);
        }

        // numOutputChannels is at least 2 even when no clip has audio. The audio tracks built
        // above follow the format block.
        var root = new XElement("audio", new XElement("numOutputChannels", I(Math.Max(2, maxAudio))),
            new XElement("format", new XElement("samplecharacteristics",
                new XElement("depth", "16"), new XElement("samplerate", "48000"))));
        foreach (var tr in audioTracks)
            root.Add(tr);

        // The sequence always starts at 00:00:00:00 non-drop, and its duration is the render's
        // frame count however far the clips reach.
        var seq = new XElement("sequence", new XAttribute("id", "sequence-1"), new XElement("name", t.Title),
            new XElement("duration", I(t.Frames)), RateEl(t.Fps),
            new XElement("timecode", RateEl(t.Fps), new XElement("string", "00:00:00:00"),
                new XElement("frame", "0"), new XElement("displayformat", "NDF")),
            new XElement("media", new XElement("video", new XElement("format",
                new XElement("samplecharacteristics", RateEl(t.Fps), new XElement("width", I(w)), new XElement("height", I(h)),
                    new XElement("pixelaspectratio", "square"))), video), root));

        // Uses XMEML version 4 with the bare xmeml doctype. Serialize makes the declaration name
        // UTF-8.
        var doc = new XDocument(new XDeclaration("1.0", "UTF-8", null),
            new XDocumentType("xmeml", null, null, null),
            new XElement("xmeml", new XAttribute("version", "4"), seq));
        return Serialize(doc);
    }

    // ── FCPXML ──────────────────────────────────────────────────────────────

    private static string Time(long frames, double fps)
    {
        // Rational seconds from whole frames, left unreduced. For NTSC, 48 frames at 23.976 gives
        // 48048/24000s; otherwise 50 frames at 25 gives 50/25s.
        var (nominal, ntsc) = Rate(fps);
        return ntsc ? I(frames * 1001) + "/" + I(nominal * 1000) + "s" : I(frames) + "/" + I(nominal) + "s";
    }

    private static string TimeOf(double frames, double fps)
    {
        var (nominal, ntsc) = Rate(fps);
        // Fractional frames are kept to a thousandth of a frame by scaling numerator and
        // denominator by 1000. For example, 12.5 frames at 25 becomes 12500/25000s, which is half
        // a second.
        long msec = (long)Math.Round(frames * 1000.0);
        return ntsc ? I(msec * 1001) + "/" + I(nominal * 1000 * 1000) + "s" : I(msec) + "/" + I(nominal * 1000) + "s";
    }

    public static string FcpXml(ConformTimeline t)
    {
        LicenseSecret.Require("License invalid — cannot export the conformed timeline.");
        var (nominal, ntsc) = Rate(t.Fps);
        int w = t.Width > 0 ? t.Width : 1920, h = t.Height > 0 ? t.Height : 1080;
        // The frame duration of the sequence format r1: 1001/30000s at 29.97, or 1/25s at 25.
        string frameDur = ntsc ? "1001/" + I(nominal * 1000) + "s" : "1/" + I(nominal) + "s";
        var assets = new List<XElement>();
        // sourceIds maps each path to its asset id (a1, a2, …). formatIds shares one extra format
        // per distinct (width, height, fps). assetFormats remembers which format each asset got,
        // for use by its asset-clips.
        var sourceIds = new Dictionary<string, string>(StringComparer.Ordinal);
        var formats = new List<XElement>();
        var formatIds = new Dictionary<(int Width, int Height, double Fps), string>();
        var assetFormats = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var c in t.Clips)
        {
            if (!sourceIds.ContainsKey(c.SourcePath))
            {
                string assetId = "a" + (sourceIds.Count + 1);
                sourceIds[c.SourcePath] = assetId;
                var f = c.Facts;
                double ffps = f is { Fps: > 0 } ? f.Fps : t.Fps;
                long ffrm = f is { DurationSeconds: > 0 } ? (long)Math.Round(f.DurationSeconds * ffps) : c.SourceOut;
                var key = (f?.Width ?? w, f?.Height ?? h, ffps);
                string fmt = "r1";
                // A source matching the sequence width, height and rate exactly uses r1, and the
                // rate test is an exact double comparison. Otherwise, sources with identical size
                // and rate share one fN format, declared the first time it is needed.
                if (key is var (fw, fh, fps) && (fw != w || fh != h || fps != t.Fps))
                {
                    if (!formatIds.TryGetValue(key, out fmt!))
                    {
                        formatIds[key] = fmt = "f" + (formatIds.Count + 1);
                        var (tb, nt) = Rate(fps);
                        formats.Add(new XElement("format", new XAttribute("id", fmt),
                            new XAttribute("frameDuration", nt ? "1001/" + I(tb * 1000) + "s" : "1/" + I(tb) + "s"),
                            new XAttribute("width", I(fw)), new XAttribute("height", I(fh))));
                    }
                }
                assetFormats[c.SourcePath] = fmt;
                // The asset starts at the source timecode converted to frames at the file's rate,
                // so asset-clip starts below add the same offset.
                var asset = new XElement("asset", new XAttribute("id", assetId),
                    new XAttribute("name", Path.GetFileNameWithoutExtension(c.SourcePath)),
                    new XAttribute("uid", AssetUid(c.SourcePath)),
                    new XAttribute("start", Time(TimecodeFrames(f?.Timecode, ffps).Frames, ffps)),
                    new XAttribute("duration", Time(ffrm, ffps)), new XAttribute("hasVideo", "1"),
                    new XAttribute("format", fmt));
                if (f is { AudioChannels: > 0 })
                {
                    asset.Add(new XAttribute("hasAudio", "1"), new XAttribute("audioSources", "1"),
                        new XAttribute("audioChannels", I(f.AudioChannels)), new XAttribute("audioRate", I(f.AudioRate > 0 ? f.AudioRate : 48000)));
                }
                asset.Add(new XElement("media-rep", new XAttribute("kind", "original-media"), new XAttribute("src", "file://" + Url(c.SourcePath)[16..])));
                assets.Add(asset);
            }
        }

        // Clips and gaps are merged and sorted by record start so the spine is written in time
        // order.
        var spineItems = t.Clips.Select(c => (Start: c.RecordStart, End: c.RecordEnd, Clip: c, Gap: (ConformTimelineGap?)null))
            .Concat(t.Gaps.Select(g => (Start: g.RecordStart, End: g.RecordEnd, Clip: (ConformTimelineClip?)null, Gap: (ConformTimelineGap?)g)))
            .OrderBy(x => x.Start).ToList();

        var spine = new XElement("spine");
        int cursor = 0;
        foreach (var item in spineItems)
        {
            // Any hole between the previous item's end and this item's start becomes a gap named
            // Gap, keeping the spine contiguous.
            if (item.Start > cursor)
                spine.Add(new XElement("gap", new XAttribute("offset", Time(cursor, t.Fps)),
                    new XAttribute("duration", Time(item.Start - cursor, t.Fps)), new XAttribute("name", "Gap")));

            long len = item.End - item.Start;
            if (item.Clip is { } c)
            {
                var f = c.Facts;
                double ffps = f is { Fps: > 0 } ? f.Fps : t.Fps;
                bool retimed = Math.Abs(c.SpeedPercent - 100) > DecutConformFormats.SpeedTolerancePercent;
                // Here tf is speed / 100, so dividing by it scales the source in point into
                // retimed frames. At 200 %, SourceIn 100 starts 50 frames past the timecode
                // offset, written to a thousandth of a frame by TimeOf.
                double tf = retimed ? c.SpeedPercent / 100.0 : 1.0;
                // atl is the source's timecode start in frames. It is added to every source
                // position so clip starts line up with the asset's start.
                long atl = TimecodeFrames(f?.Timecode, ffps).Frames;
                // offset and duration are on the sequence rate, start is on the file's own rate,
                // and tcFormat is always NDF.
                var ac = new XElement("asset-clip",
                    new XAttribute("ref", sourceIds[c.SourcePath]), new XAttribute("offset", Time(item.Start, t.Fps)),
                    new XAttribute("name", Path.GetFileNameWithoutExtension(c.SourcePath) + " (shot " + c.ShotNumber + ")"),
                    new XAttribute("start", retimed ? TimeOf(atl + c.SourceIn / tf, ffps) : Time(atl + c.SourceIn, ffps)),
                    new XAttribute("duration", Time(len, t.Fps)), new XAttribute("format", assetFormats[c.SourcePath]), new XAttribute("tcFormat", "NDF"));
                if (retimed)
                {
                    // The time map spans the file from its timecode start to at least the clip's
                    // source out, or to the full file length if that is longer. With tl 1000 and
                    // 200 % speed, the second point sits at time 500 frames with value 1000, so
                    // the media runs twice as fast.
                    long tl = Math.Max(c.SourceOut, f is { DurationSeconds: > 0 } ? (long)Math.Round(c.Facts!.DurationSeconds * ffps) : c.SourceOut);
                    long inc = atl, out2 = atl + tl;
                    ac.Add(new XElement("timeMap", new XElement("timept", new XAttribute("time", Time(inc, ffps)), new XAttribute("value", Time(inc, ffps)), new XAttribute("interp", "linear")),
                        new XElement("timept", new XAttribute("time", TimeOf(atl + tl / tf, ffps)), new XAttribute("value", Time(out2, ffps)), new XAttribute("interp", "linear"))));
                }
                var place = Place(c, w, h);
                // Scale is written relative to fit, so a plain fit with no offset writes no
                // transform. Position is in percent of sequence height with the vertical sign
                // flipped: Dx −960 at height 1080 gives −88.888889.
                if (place is not null && (Math.Abs(place.Scale / place.Fit - 1) > 1e-6 || Math.Abs(place.Dx) >= 0.01 || Math.Abs(place.Dy) >= 0.01))
                    ac.Add(new XElement("adjust-transform", new XAttribute("scale", D(place.Scale / place.Fit) + " " + D(place.Scale / place.Fit)),
                        new XAttribute("position", D(place.Dx / h * 100) + " " + D(-place.Dy / h * 100))));
                spine.Add(ac);
            }
            else
            {
                // Timeline gaps keep their reason as the gap name.
                spine.Add(new XElement("gap", new XAttribute("offset", Time(item.Start, t.Fps)),
                    new XAttribute("duration", Time(len, t.Fps)), new XAttribute("name", item.Gap!.Reason)));
            }
            cursor = item.End;
        }

        // Pads the spine to the render's full frame count when the last item ends early.
        if (cursor < t.Frames)
            spine.Add(new XElement("gap", new XAttribute("offset", Time(cursor, t.Fps)),
                new XAttribute("duration", Time(t.Frames - cursor, t.Fps)), new XAttribute("name", "Gap")));

        // r1 comes first, then the extra formats, then the assets, so every format an asset names
        // is declared ahead of it.
        var resources = new XElement("resources", new XElement("format", new XAttribute("id", "r1"), new XAttribute("frameDuration", frameDur),
            new XAttribute("width", I(w)), new XAttribute("height", I(h))));
        foreach (var f in formats) resources.Add(f);
        foreach (var a in assets) resources.Add(a);

        // Everything sits in one library, one event and one project, whose sequence uses r1 and
        // starts at 0s.
        var doc = new XDocument(new XDeclaration("1.0", "UTF-8", null),
            new XDocumentType("fcpxml", null, null, null),
            new XElement("fcpxml", new XAttribute("version", "1.10"), resources,
                new XElement("library", new XElement("event", new XAttribute("name", "SelreRa Decut"), new XElement("project", new XAttribute("name", t.Title),
                    new XElement("sequence", new XAttribute("format", "r1"), new XAttribute("duration", Time(t.Frames, t.Fps)),
                        new XAttribute("tcStart", "0s"), new XAttribute("tcFormat", "NDF"), spine))))));
        return Serialize(doc);
    }

    public static void WriteFcpxmld(string bundleDirectory, ConformTimeline t)
    {
        LicenseSecret.Require("License invalid — cannot export the conformed timeline.");
        // CreateDirectory does nothing when the bundle already exists. Info.fcpxml inside it is
        // overwritten and written as UTF-8 without a byte-order mark, matching the declaration.
        Directory.CreateDirectory(bundleDirectory);
        File.WriteAllText(Path.Combine(bundleDirectory, "Info.fcpxml"), FcpXml(t), new UTF8Encoding(false));
    }

    // ── OTIO ────────────────────────────────────────────────────────────────

    private static string RT(long value, double rate) => "{\"OTIO_SCHEMA\":\"RationalTime.1\",\"value\":" + I(value) + ",\"rate\":" + rate.ToString("0.######", CultureInfo.InvariantCulture) + "}";
    /// <summary>
    /// RationalTime values keep the rate with up to six decimals, and a TimeRange pairs a start and
    /// a duration on one rate.
    /// </summary>
    private static string TR(long start, long dur, double rate) => "{\"OTIO_SCHEMA\":\"TimeRange.1\",\"start_time\":" + RT(start, rate) + ",\"duration\":" + RT(dur, rate) + "}";

    public static string Otio(ConformTimeline t)
    {
        LicenseSecret.Require("License invalid — cannot export the conformed timeline.");
        var items = new List<string>();
        int cursor = 0;
        // Same merge as the FCPXML spine: clips and gaps in record order, with holes filled as
        // gaps named Gap, so the single track's children abut end to end.
        var spineItems = t.Clips.Select(c => (Start: c.RecordStart, End: c.RecordEnd, Clip: c, Gap: (ConformTimelineGap?)null))
            .Concat(t.Gaps.Select(g => (Start: g.RecordStart, End: g.RecordEnd, Clip: (ConformTimelineClip?)null, Gap: (ConformTimelineGap?)g)))
            .OrderBy(x => x.Start).ToList();

        foreach (var item in spineItems)
        {
            if (item.Start > cursor)
                items.Add(GapJson(item.Start - cursor, "Gap"));
            long len = item.End - item.Start;

            if (item.Clip is { } c)
            {
                var f = c.Facts;
                double ffps = f is { Fps: > 0 } ? f.Fps : t.Fps;
                // available_range covers the whole file from its timecode start: duration × fps
                // when known, otherwise the clip's source out frame.
                long fileDur = f is { DurationSeconds: > 0 } ? (long)Math.Round(f.DurationSeconds * ffps) : c.SourceOut;
                string url = "file://" + Url(c.SourcePath)[16..];
                long atl = TimecodeFrames(f?.Timecode, ffps).Frames;
                bool retimed = Math.Abs(c.SpeedPercent - 100) > DecutConformFormats.SpeedTolerancePercent;
                // For a retimed clip, the source length is the record length moved to the file's
                // rate. For example, 48 frames at 24 fps from a 48 fps file gives 96, and the
                // LinearTimeWarp time_scalar (speed / 100) carries the speed. Otherwise the length
                // is plain source out − in.
                long srcDur = retimed ? (long)Math.Round(len * ffps / t.Fps) : c.SourceOut - c.SourceIn;
                string warp = retimed ? ",\"effects\":[{\"OTIO_SCHEMA\":\"LinearTimeWarp.1\",\"name\":\"\",\"effect_name\":\"LinearTimeWarp\",\"time_scalar\":" + D(c.SpeedPercent / 100.0) + "}]" : "";
                // The name is the file name with extension plus the 1-based shot number. The
                // source range starts at the timecode offset plus source in, on the file's rate.
                items.Add("{\"OTIO_SCHEMA\":\"Clip.2\",\"name\":" + Js(Path.GetFileName(c.SourcePath) + " (shot " + c.ShotNumber + ")")
                    + ",\"source_range\":" + TR(atl + c.SourceIn, srcDur, ffps) + warp
                    + ",\"media_reference\":{\"OTIO_SCHEMA\":\"ExternalReference.1\",\"target_url\":" + Js(url)
                    + ",\"available_range\":" + TR(atl, fileDur, ffps) + "}}");
            }
            else
            {
                // Timeline gaps keep their reason as the name; holes filled above are named Gap.
                items.Add(GapJson(len, item.Gap!.Reason));
            }
            cursor = item.End;
        }

        // GapJson is a local function, so it is usable above its declaration. Gaps are measured on
        // the timeline's rate, starting at 0.
        string GapJson(long len, string name) => "{\"OTIO_SCHEMA\":\"Gap.1\",\"name\":" + Js(name) + ",\"source_range\":" + TR(0, len, t.Fps) + "}";
        if (cursor < t.Frames)
            items.Add(GapJson(t.Frames - cursor, "Gap"));

        // One stack with one video track named V1 and no audio track, with the timeline starting
        // at 0 on the render rate.
        return "{\"OTIO_SCHEMA\":\"Timeline.1\",\"name\":" + Js(t.Title) + ",\"global_start_time\":" + RT(0, t.Fps)
            + ",\"tracks\":{\"OTIO_SCHEMA\":\"Stack.1\",\"name\":\"tracks\",\"children\":[{\"OTIO_SCHEMA\":\"Track.1\",\"name\":\"V1\",\"kind\":\"Video\",\"children\":["
            + string.Join(",", items) + "]}]}}";
    }

    /// <summary>
    /// JsonSerializer adds the quotes and escapes, so names and URLs drop straight into the
    /// hand-built JSON.
    /// </summary>
    private static string Js(string s) => JsonSerializer.Serialize(s);

    private static string Serialize(XDocument doc)
    {
        var sb = new StringBuilder();
        using (var w = new StringWriter(sb))
            doc.Save(w);
        // StringWriter reports UTF-16 in the declaration, so the declaration is rewritten to name
        // UTF-8 instead.
        return sb.ToString().Replace("encoding=\"utf-16\"", "encoding=\"UTF-8\"");
    }
}
