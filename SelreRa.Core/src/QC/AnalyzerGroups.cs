namespace SelreRa.Core.QC;

/// <summary>
/// One report section: a stable key, the heading shown in the report, and a
/// short blurb of what the group covers.
/// Declaration order is display order.
/// </summary>
public sealed record AnalyzerGroup(string Key, string Title, string Blurb);

/// <summary>
/// Maps a finding to its analyzer group. The finding's own <c>CheckId</c>
/// leads — it carries the analyzer's domain explicitly (<c>"audio.loudness"</c>
/// is an audio finding) — and <c>ClassName</c> is only the fallback for
/// findings without a mapped ID. This lets variants of one concern share a
/// section.
/// </summary>
public static class AnalyzerGroups
{
    /// <summary>The groups in display order; <c>"other"</c> (last) is the
    /// catch-all.</summary>
    public static readonly IReadOnlyList<AnalyzerGroup> All = new List<AnalyzerGroup>
    {
        new("signal",    "Signal & Levels",
            "Broadcast-range, super-black/white and illegal chroma/RGB (SignalStats)."),
        new("frames",    "Frames & Cadence",
            "Freeze, black frames and edit/cut detection (TemporalFreeze, BlackFrame, FrameTiming)."),
        new("artifact",  "Compression Artifacts",
            "Macroblocking, banding, packet noise, combing and telecine cadence (Macroblock, Banding, Interlace)."),
        new("picture",   "Black & Blanking",
            "Active-picture area, mattes and unexpected bars (Blanking)."),
        new("pse",       "Photosensitivity",
            "Flash and rapid-cut guard for PSE compliance (Pse)."),
        new("hdr",       "HDR",
            "EOTF, light-level and dynamic-metadata conformance (HdrConformance, HdrLightLevel)."),
        new("audio",     "Audio",
            "Levels, loudness and language (AudioLevel, AudioLanguage)."),
        new("caption",   "Captions & Text",
            "Caption presence, timing and accuracy (CaptionQc, CaptionAccuracy)."),
        new("codes",     "Codes & On-screen Text",
            "QR/barcodes and burned-in URLs via OCR (QrCode, UrlOcr)."),
        new("container", "Container",
            "Wrapper and stream integrity (ContainerProbe)."),
        new("ml",        "Machine Learning",
            "Content classification via the ONNX model (Classification)."),
        new("other",     "Other",
            "Findings whose analyzer prefix is not yet mapped to a group."),
    };

    /// <summary>Stable key of the group for this check id / analyzer class
    /// (<c>"other"</c> when neither maps anywhere).</summary>
    public static string KeyFor(string checkId, string className)
    {
        // The check id is tried first, so a finding whose id maps keeps that group even when its
        // class name would map elsewhere.
        var key = MatchPrefix(checkId);
        // Fallback only when the id's prefix is unmapped or the id is null or empty.
        if (key.Length == 0) key = MatchPrefix(className);
        return key.Length > 0 ? key : "other";
    }

    /// <summary>Display title of the group for this check id / analyzer
    /// class — the label rendered in reports and exports.</summary>
    public static string GroupFor(string checkId, string className)
    {
        // Resolving through KeyFor means an unmapped pair yields the "other" key, whose title is
        // "Other".
        var key = KeyFor(checkId, className);
        foreach (var group in All)
            if (string.Equals(group.Key, key, StringComparison.Ordinal))
                return group.Title;
        // Reached only if KeyFor returns a key absent from All. Every value in PrefixToKey and
        // "other" are present in All, so this line is never reached as the tables stand.
        return "Other";
    }

    /// <summary>Key for one id (a check id or an analyzer type name): its
    /// prefix up to the first <c>'.'</c> (or, failing that, the first
    /// <c>'_'</c>), matched case-insensitively against the prefix table.
    /// Empty when the prefix is unmapped.</summary>
    private static string MatchPrefix(string id)
    {
        // Null and empty ids count as unmapped, so the caller falls through to the next id or to
        // "other".
        if (string.IsNullOrEmpty(id)) return "";
        var dot = id.IndexOf('.');
        var under = id.IndexOf('_');
        // A '.' anywhere wins over an earlier '_'. "audio_x.y" cuts at the dot to "audio_x", which
        // is unmapped, while "audio_x" cuts to "audio". An id with neither character is matched
        // whole, so "SignalStats" maps only if the whole name is in the table.
        var cut = dot >= 0 ? dot : under >= 0 ? under : id.Length;
        var prefix = id[..cut];
        return PrefixToKey.TryGetValue(prefix, out var key) ? key : "";
    }

    /// <summary>Analyzer prefixes → group key, matched case-insensitively in
    /// <see cref="MatchPrefix"/>.</summary>
    private static readonly Dictionary<string, string> PrefixToKey = new(StringComparer.OrdinalIgnoreCase)
    {
        ["signal"] = "signal", ["level"] = "signal", ["levels"] = "signal",
        ["temporal"] = "frames", ["cadence"] = "frames", ["frame"] = "frames",
        ["artifact"] = "artifact",
        ["blanking"] = "picture", ["black"] = "picture", ["picture"] = "picture",
        ["pse"] = "pse",
        ["hdr"] = "hdr",
        ["audio"] = "audio", ["loudness"] = "audio",
        ["caption"] = "caption", ["captions"] = "caption", ["subtitle"] = "caption", ["timedtext"] = "caption",
        ["qr"] = "codes", ["url"] = "codes", ["ocr"] = "codes",
        ["container"] = "container",
        ["classification"] = "ml", ["ml"] = "ml",
    };

    /// <summary>Buckets items by a string group and returns the buckets
    /// ordered by group rank, then first-appearance order — the helper report
    /// renderers use to lay a flat finding stream out as analyzer sections.</summary>
    public static IReadOnlyList<(string Key, IReadOnlyList<T> Items)> Sections<T>(
        IEnumerable<T> items, Func<T, string> group)
    {
        // Ordinal comparison: keys differing only in case form separate sections.
        var buckets = new Dictionary<string, List<T>>(StringComparer.Ordinal);
        // Records first-appearance order, which is the tiebreak after rank.
        var order = new List<string>();
        foreach (var item in items)
        {
            // A null group is bucketed under the empty string rather than throwing on the
            // dictionary lookup.
            var key = group(item) ?? "";
            if (!buckets.TryGetValue(key, out var bucket))
            {
                bucket = [];
                buckets[key] = bucket;
                order.Add(key);
            }
            bucket.Add(item);
        }
        // OrderBy is a stable sort and ThenBy on the appearance index makes the tiebreak explicit.
        // Unknown titles all share one rank and keep their arrival order.
        return order
            .Select((key, i) => (key, i))
            .OrderBy(x => GroupRank(x.key))
            .ThenBy(x => x.i)
            .Select(x => (x.key, (IReadOnlyList<T>)buckets[x.key]))
            .ToList();

        // Sort rank of a section, keyed by its display title: the group's
        // index in All, with titles outside the table landing after "Other".
        static int GroupRank(string title)
        {
            // Compared against Title, not Key, so the group selector must return display titles,
            // as GroupFor produces. A key such as "audio" is unknown here and ranks after "Other".
            for (var i = 0; i < All.Count; i++)
                if (All[i].Title == title) return i;
            // Ranks every unknown title after "Other", whose index is All.Count - 1.
            return All.Count;
        }
    }
}
