using System.Globalization;
using System.Xml.Linq;

namespace SelreRa.Core.Decut;

/// <summary>One clip of a decut timeline, in neutral terms. Positions are frames in the timeline's
/// rate; the source side is in the clip's own rate.</summary>
public sealed record TimelineClip(
    string Path, string Name, string? Reel, double FileFps,
    long RecordStart, long RecordEnd, long SourceIn, long SourceOut,
    string? SourceTimecode, string Track);

public sealed record TimelineRead(
    string Kind, double Fps, IReadOnlyList<TimelineClip> Clips, IReadOnlyList<string> Notes);

/// <summary>Reads xmeml and FCP XML timelines into neutral terms.</summary>
public static class DecutTimelineReader
{
    /// <summary>Given a file or an FCP .fcpxmld bundle, returns the file to read.</summary>
    public static string ResolveFile(string path)
    {
        // A .fcpxmld bundle is a directory, and the timeline sits inside it as Info.fcpxml.
        if (Directory.Exists(path) && path.EndsWith(".fcpxmld", StringComparison.OrdinalIgnoreCase))
            return Path.Combine(path, "Info.fcpxml");
        return path;
    }

    public static TimelineRead Read(string path)
    {
        XDocument doc = XDocument.Load(ResolveFile(path));
        // Only the local name is compared, so a namespaced root is still recognised.
        return doc.Root?.Name.LocalName switch
        {
            "xmeml"  => ReadXmeml(doc),
            "fcpxml" => ReadFcpXml(doc),
            _ => throw new InvalidOperationException("This is not an xmeml or FCPXML timeline.")
        };
    }

    /// <summary>A file URL (<c>file://localhost/Users/me/a.mov</c>,
    /// <c>file:///Users/me/a.mov</c>, <c>file://Users/...</c>) to a path. Not using
    /// <see cref="Uri"/>: a url without a slash after "file://" ("file://Users/...")
    /// is read there as a host with no path.</summary>
    internal static string FromUrl(string url)
    {
        string p = url.Trim();
        foreach (string s in new[] { "file://localhost", "file://" })
            if (p.StartsWith(s, StringComparison.OrdinalIgnoreCase))
            { p = p[s.Length..]; break; }
        p = Uri.UnescapeDataString(p);
        // A Windows drive url leaves "/C:/x" after the prefix. The leading slash is dropped, which
        // gives "C:/x".
        if (p.Length > 2 && p[0] == '/' && char.IsAsciiLetter(p[1]) && p[2] == ':')
            p = p[1..];
        return p;
    }

    private static long L(string? s)
        => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) ? v : long.MinValue;

    private static double Fps(XElement? rate)
    {
        if (rate is null) return 0;
        double tb = L(rate.Element("timebase")?.Value);
        bool ntsc = string.Equals(rate.Element("ntsc")?.Value, "TRUE", StringComparison.OrdinalIgnoreCase);
        // An NTSC timebase of 30 gives 29.97. A missing or unparsable timebase gives 0.
        return tb <= 0 ? 0 : ntsc ? tb * 1000.0 / 1001.0 : tb;
    }

    private static TimelineRead ReadXmeml(XDocument d)
    {
        var notes = new List<string>();
        var list = new List<TimelineClip>();
        XElement? sequence = d.Descendants("sequence").FirstOrDefault();
        if (sequence is null)
            return new TimelineRead("xmeml", 0, list, new[] { "The file holds no sequence." });
        double fps = Fps(sequence.Element("rate"));

        // file ids may exist in full on one track and shortened ("<file id="x"/>")
        // on another. The shortened one has to find the full one.
        var byId = new Dictionary<string, XElement>(StringComparer.Ordinal);
        foreach (XElement f in d.Descendants("file"))
        {
            string? id = (string?)f.Attribute("id");
            // Only elements with a pathurl are kept. If the same id appears in full twice, the
            // later one wins.
            if (id is not null && f.Element("pathurl") is not null) byId[id] = f;
        }

        int skipped = 0;
        foreach (XElement medium in sequence.Elements("media")
            .Elements("video").Concat(sequence.Elements("media").Elements("audio")))
        {
            bool video = medium.Name.LocalName == "video";
            int n = 0;
            foreach (XElement track in medium.Elements("track"))
            {
                // Track numbers are 1-based and restart for audio. Only video names reach a clip.
                n++;
                foreach (XElement ci in track.Elements("clipitem"))
                {
                    XElement? file = ci.Element("file");
                    // A shortened file element carries only an id, so it is swapped for the full
                    // element with the same id, which has the pathurl.
                    if (file is not null && file.Element("pathurl") is null
                        && (string?)file.Attribute("id") is string ref_
                        && byId.TryGetValue(ref_, out XElement? full)) file = full;
                    string? path = file?.Element("pathurl")?.Value;
                    long start = L(ci.Element("start")?.Value);
                    long end = L(ci.Element("end")?.Value);
                    long playIn = L(ci.Element("in")?.Value);
                    long playOut = L(ci.Element("out")?.Value);
                    // L returns long.MinValue for a missing or unparsable value, so this one
                    // negative test catches both absent and bad positions.
                    if (path is null || start < 0 || end < 0 || playIn < 0 || playOut < 0)
                    { skipped++; continue; }
                    // Audio items still go through the checks above, so a broken audio item adds
                    // to the skipped count, but valid audio is never listed.
                    if (!video) continue;
                    // The clip's own rate first, then the file's, and the sequence
                    // rate only as a fallback when neither carries one.
                    double clipFps = Fps(ci.Element("rate"));
                    // This can still be 0 when the clip, the file and the sequence all lack a
                    // rate.
                    double cfps = clipFps > 0 ? clipFps : (Fps(file?.Element("rate")) is var fr && fr > 0 ? fr : fps);
                    // A reel: under the file's timecode first, then in the clip's
                    // logging info, then in the file's.
                    XElement? tc = file?.Element("timecode");
                    string? reel = tc?.Element("reel")?.Element("name")?.Value
                        ?? ci.Element("logginginfo")?.Element("reel")?.Value
                        ?? file?.Element("logginginfo")?.Element("reel")?.Value;
                    list.Add(new TimelineClip(FromUrl(path),
                        ci.Element("name")?.Value ?? Path.GetFileName(FromUrl(path)),
                        string.IsNullOrWhiteSpace(reel) ? null : reel,
                        cfps, start, end, playIn, playOut,
                        tc?.Element("string")?.Value, "V" + n));
                }
            }
        }

        if (skipped > 0) notes.Add(skipped + " item" + (skipped == 1 ? "" : "s")
            + " with no file or no position (transitions, generators) not listed.");
        // Clips from different tracks are interleaved here. Equal starts keep their track order,
        // because OrderBy is stable.
        return new TimelineRead("xmeml", fps,
            // By position on the timeline, not by track
            list.OrderBy(c => c.RecordStart).ToList(), notes);
    }

    // FCPXML rational times: "1423/24000s" or "1s".
    internal static double Seconds(string? t)
    {
        // Anything without the trailing "s" is NaN. "1423/24000s" gives about 0.0593, and "1s"
        // gives 1.
        if (string.IsNullOrWhiteSpace(t) || !t.EndsWith('s')) return double.NaN;
        string v = t[..^1];
        int slash = v.IndexOf('/');
        if (slash < 0)
            return double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double a) ? a : double.NaN;
        // A zero denominator gives NaN, not infinity.
        return double.TryParse(v[..slash], NumberStyles.Float, CultureInfo.InvariantCulture, out double num)
            && double.TryParse(v[(slash + 1)..], NumberStyles.Float, CultureInfo.InvariantCulture, out double den) && den != 0
            ? num / den : double.NaN;
    }

    private static TimelineRead ReadFcpXml(XDocument d)
    {
        var notes = new List<string>();
        var list = new List<TimelineClip>();
        // ToDictionary throws if two formats or two assets share an id.
        var formats = d.Descendants()
            .Where(e => e.Name.LocalName == "format" && e.Attribute("id") is not null)
            .ToDictionary(e => e.Attribute("id")!.Value, e => e, StringComparer.Ordinal);
        var assets = d.Descendants()
            .Where(e => e.Name.LocalName == "asset" && e.Attribute("id") is not null)
            .ToDictionary(e => e.Attribute("id")!.Value, e => e, StringComparer.Ordinal);

        XElement? sequence = d.Descendants().FirstOrDefault(e => e.Name.LocalName == "sequence");
        if (sequence is null)
            return new TimelineRead("FCPXML", 0, list, new[] { "The file holds no sequence." });

        double SequenceFps(out double f)
        {
            f = EditFormat((string?)sequence.Attribute("format"), formats);
            return f;
        }
        double fps = SequenceFps(out _);

        XElement? spine = sequence.Elements().FirstOrDefault(e => e.Name.LocalName == "spine");
        int skipped = 0;
        // This counts every descendant with a lane attribute at any depth, not just direct
        // children of the spine.
        int lanes = spine?.Descendants().Count(e => e.Attribute("lane") is not null) ?? 0;
        foreach (XElement ci in spine?.Elements() ?? Enumerable.Empty<XElement>())
        {
            string tag = ci.Name.LocalName;
            // Other spine children, such as gaps and titles, are passed over without counting as
            // skipped.
            if (tag != "asset-clip" && tag != "clip" && tag != "video" && tag != "audio") continue;
            // Only the primary storyline is read; clips on lanes are counted below.
            string? asset = (tag == "asset-clip" ? ci : ci.Descendants().FirstOrDefault(
                e => e.Name.LocalName is "video" or "audio" or "asset-clip" && e.Attribute("ref") is not null))
                ?.Attribute("ref")?.Value;
            XElement? a = null;
            // a stays null unless the lookup succeeds, and path is non-null only then, so the a!
            // further down holds.
            string? path = asset is not null && assets.TryGetValue(asset, out a) ? FcpMediaPath(a) : null;
            if (path is null) { skipped++; continue; }
            double off = Seconds(ci.Attribute("offset")?.Value);
            double dur = Seconds(ci.Attribute("duration")?.Value);
            double start = Seconds(ci.Attribute("start")?.Value);
            double fileFps = EditFormat(a!.Attribute("format")?.Value, formats);
            if (fileFps <= 0) fileFps = fps;
            // A missing sequence rate would make every position zero, so the clip is skipped
            // instead of being placed at frame 0.
            if (double.IsNaN(off) || double.IsNaN(dur) || fps <= 0) { skipped++; continue; }
            // A clip with no start attribute begins at the head of its media.
            if (double.IsNaN(start)) start = 0;
            // Rational seconds are turned into frames at the timeline rate. For example, offset
            // 10s and duration 2s at 24 fps give 240 to 288.
            long recIn = (long)Math.Round(off * fps), recOut = (long)Math.Round((off + dur) * fps);
            // The source side uses the asset's rate. start 1001/24000s at 23.976 gives frame 1.
            long srcIn = (long)Math.Round(start * fileFps), srcOut = (long)Math.Round((start + dur) * fileFps);
            // The asset's start is the source timecode; no reel is read from FCPXML.
            double srcTc = Seconds(a.Attribute("start")?.Value);
            // An asset start of zero or none means there is no source timecode to report.
            string? tc = double.IsNaN(srcTc) || srcTc == 0 ? null : TimecodeOf(srcTc, fileFps);
            list.Add(new TimelineClip(FromUrl(path),
                ci.Attribute("name")?.Value ?? Path.GetFileName(FromUrl(path)), null,
                fileFps, recIn, recOut, srcIn, srcOut, tc, "V1"));
        }
        if (skipped > 0) notes.Add(skipped + " clip"
            + (skipped == 1 ? "" : "s") + " could not be placed (no media or no times) and "
            + (skipped == 1 ? "is" : "are") + " not listed.");
        if (lanes > 0) notes.Add(lanes + " connected clip"
            + (lanes == 1 ? "" : "s") + " (on lanes above or below the primary storyline) not listed.");
        return new TimelineRead("FCPXML", fps,
            // By position on the timeline.
            list.OrderBy(c => c.RecordStart).ToList(), notes);
    }

    // Seconds to a timecode at the clip's own rate, not the timeline rate:
    // the source side carries the clip's own timecode clock.
    private static string TimecodeOf(double seconds, double fps)
    {
        int nominal = (int)Math.Round(fps);
        // The timecode is non-drop: 29.97 counts as 30 frames a second. For example, 3600.5s at 24
        // fps is frame 86412, which gives 01:00:00:12.
        long frame = (long)Math.Round(seconds * fps);
        long ff = frame % nominal, total = frame / nominal;
        return (total / 3600).ToString("00") + ":" + ((total / 60) % 60).ToString("00")
            + ":" + (total % 60).ToString("00") + ":" + ff.ToString("00");
    }

    private static double EditFormat(string? id, Dictionary<string, XElement> formats)
    {
        double fd = id is not null && formats.TryGetValue(id, out XElement? f)
            ? Seconds(f.Attribute("frameDuration")?.Value) : double.NaN;
        // frameDuration is seconds per frame, so its inverse is the rate. "1001/30000s" gives
        // 29.97. Missing or non-positive values give 0.
        return double.IsNaN(fd) || fd <= 0 ? 0 : 1 / fd;
    }

    // The first "media-rep" that is not a proxy, else the asset's own src.
    internal static string? FcpMediaPath(XElement asset)
    {
        // A media-rep with no kind attribute counts as not a proxy.
        XElement? rep = asset.Elements().Where(
            e => e.Name.LocalName == "media-rep" && (string?)e.Attribute("kind") != "proxy-media")
            .FirstOrDefault();
        return rep?.Attribute("src")?.Value ?? (string?)asset.Attribute("src");
    }
}
