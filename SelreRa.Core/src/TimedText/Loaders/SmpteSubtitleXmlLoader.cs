/*
 * Reads an SMPTE subtitle XML file from disk and builds a TimedTextTrack: header fields first,
 * then the LoadFont table and resolved font bytes, then one event per Subtitle element with its
 * lines, styles, fades and images. Font and image bytes arrive only through the optional resolver
 * delegates. One warnings list is shared by the style resolver closures, the image parser and the
 * timing checks, and is returned on the track rather than failing the load. The start time is
 * settled only after all events are read, because the default depends on the first TimeIn.
 */
using System.Collections.Immutable;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace SelreRa.Core.TimedText.Loaders;

/// <summary>
/// Parses SMPTE ST 428-7 SubtitleSchema X.x XML into a unitless <see cref="TimedTextTrack"/>.
/// Pure and local — no network/renderer dependency. The caller resolves fonts/images as bytes
/// and passes resolver delegates so the loader stays an HTTP-free composition participant.
/// Namespace URIs (schema version) are ignored for the core parse rules; the version is
/// reported via <see cref="TimedTextTrack.Standard"/>.
/// </summary>
public sealed class SmpteSubtitleXmlLoader : ITimedTextLoader
{
    /// <summary>Resolves a UUID (LoadFont ID) to font bytes (e.g. TTF), or null. Optional.</summary>
    public Func<string, byte[]?>? FontResolver { get; init; }

    /// <summary>Resolves an image reference to PNG bytes (e.g. MXF image track), or null. Optional.</summary>
    public Func<string, byte[]?>? ImageResolver { get; init; }

    public TimedTextSource Source => TimedTextSource.SmpteXml;

    /// <inheritdoc />
    public async Task<TimedTextTrack> LoadAsync(
        string resourcePath,
        TimedTextResourceLocator? locator,
        CancellationToken ct = default)
    {
        // Whitespace-only paths are rejected here, before any file access.
        if (string.IsNullOrWhiteSpace(resourcePath))
            throw new ArgumentException("resourcePath is required", nameof(resourcePath));
        if (!File.Exists(resourcePath))
            throw new FileNotFoundException("SMPTE subtitle XML not found", resourcePath);

        // The stream is disposed only after the awaited load finishes, so the background parse
        // never reads a closed stream.
        XDocument doc;
        using (FileStream fs = File.OpenRead(resourcePath))
            doc = await Task.Run(
                () => XDocument.Load(fs, LoadOptions.PreserveWhitespace),
                ct);
        // The token given to Task.Run only stops the work from starting, so a cancellation that
        // arrives during the parse is caught here instead.
        ct.ThrowIfCancellationRequested();

        XElement root = doc.Root
            ?? throw new InvalidDataException("SMPTE subtitle XML has no root element: " + resourcePath);

        // A missing or unparsable Id yields a fresh random Guid, so loading the same file twice
        // can give two different track Ids.
        Guid id = ParseUrnGuidOrNew(GetLocalText(root, "Id"));
        string language = GetLocalText(root, "Language");
        // GetLocalText returns an empty string for a whitespace-only element, which also falls
        // through to "??" here.
        if (string.IsNullOrWhiteSpace(language)) language = "??";
        // Kept as the raw string; it is not parsed or checked against the frame rate.
        string editRate = GetLocalText(root, "EditRate") ?? "24 1";
        double fps;
        // A non-numeric, zero or negative TimeCodeRate falls back to 24 fps, which is then used
        // for every timecode and frame count below.
        if (!double.TryParse(GetLocalText(root, "TimeCodeRate") ?? "24", NumberStyles.Float, CultureInfo.InvariantCulture, out fps) || fps <= 0)
            fps = 24;

        // A whitespace-only StartTime counts as present and parses from an empty string, so it
        // does not get the one-hour default below.
        bool startTimeMissing = GetLocalText(root, "StartTime") == null;
        TimedTextTimecode.TryParseHmsf(GetLocalText(root, "StartTime") ?? "00:00:00:00", fps, out TimeSpan startTime);
        int? reel = null;
        string? reelText = GetLocalText(root, "ReelNumber");
        if (int.TryParse(reelText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int reelValue))
            reel = reelValue;
        // A positive locator reel number overrides the file's ReelNumber; zero or negative keeps
        // the file value.
        if (locator is not null && locator.ReelNumber > 0) reel = locator.ReelNumber;

        TimedTextKind kind = locator?.Kind ?? TimedTextKind.Subtitle;

        var loadFonts = new Dictionary<string, string>(StringComparer.Ordinal);
        // The first LoadFont is the default font.
        string? firstFontId = null;
        foreach (XElement loadEl in root.Descendants().Where(e => e.Name.LocalName == "LoadFont"))
        {
            // Attribute spellings are tried in the order ID, Id, id; a LoadFont with none of them
            // is skipped.
            string? lfId = loadEl.Attribute("ID")?.Value ?? loadEl.Attribute("Id")?.Value ?? loadEl.Attribute("id")?.Value ?? "";
            if (string.IsNullOrEmpty(lfId)) continue;
            // If an ID repeats, the later URI replaces the earlier one, but firstFontId keeps the
            // first ID seen.
            loadFonts[lfId] = (loadEl.Value ?? "").Trim();
            firstFontId ??= lfId;
        }

        var warnings = new List<string>();
        var images = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        var fontFiles = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        if (FontResolver is not null)
        {
            foreach ((string fontId, string uri) in loadFonts)
            {
                byte[]? bytes = null;
                // Resolver exceptions and empty byte arrays are treated as "not found"; results
                // are keyed by LoadFont ID, not by URI, so Font ID references look them up
                // directly.
                try { if (!string.IsNullOrEmpty(uri)) bytes = FontResolver(uri); }
                catch { bytes = null; }
                if (bytes is { Length: > 0 })
                    fontFiles[fontId] = bytes;
            }
        }

        // Every Font chain starts from this style, so text with no Font element uses the first
        // declared LoadFont.
        TimedTextStyle rootStyle = TimedTextStyle.Default with { FontId = firstFontId };

        var events = new List<TimedTextEvent>();
        // Descendants at any depth are matched by local name only, so any namespace version is
        // accepted.
        foreach (XElement subEl in root.Descendants().Where(e => e.Name.LocalName == "Subtitle").ToList())
        {
            ct.ThrowIfCancellationRequested();
            int spot = 0;
            // Without a usable SpotNumber, the number is the count of kept events plus one. For
            // example, after two kept cues, a missing SpotNumber becomes 3; skipped cues do not
            // count.
            if (!int.TryParse(subEl.Attribute("SpotNumber")?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out spot))
                spot = events.Count + 1;
            if (!TimedTextTimecode.TryParseHmsf(subEl.Attribute("TimeIn")?.Value, fps, out TimeSpan ti))
            {
                warnings.Add($"Subtitle SpotNumber={spot} has malformed TimeIn '{subEl.Attribute("TimeIn")?.Value}' - skipped");
                continue;
            }
            if (!TimedTextTimecode.TryParseHmsf(subEl.Attribute("TimeOut")?.Value, fps, out TimeSpan to))
            {
                warnings.Add($"Subtitle SpotNumber={spot} has malformed TimeOut '{subEl.Attribute("TimeOut")?.Value}' - skipped");
                continue;
            }
            // A fade attribute that is present but empty still goes through ParseFade; only a
            // missing attribute gets the two-frame default.
            TimeSpan fadeUp = subEl.Attribute("FadeUpTime") is { } a ? ParseFade(a.Value, fps) : DefaultFade(fps);
            TimeSpan fadeDown = subEl.Attribute("FadeDownTime") is { } d ? ParseFade(d.Value, fps) : DefaultFade(fps);

            var lines = new List<TimedTextLine>();
            // Only outermost Text elements become lines, so a Text nested inside another Text does
            // not produce a second line.
            foreach (XElement textEl in subEl.Descendants()
                         .Where(e => e.Name.LocalName == "Text" && !e.Ancestors().Any(a => a.Name.LocalName == "Text"))
                         .ToList())
            {
                // The line style and its runs use the same resolver closure, so font warnings from
                // both land in the shared list.
                TimedTextStyle style = TimedTextSpans.StyleChain(
                    textEl,
                    rootStyle,
                    (f, parent) => ResolveStyle(f, parent, loadFonts, fontFiles, warnings));
                var (runs, text) = TimedTextSpans.Runs(
                    textEl,
                    style,
                    (f, parent) => ResolveStyle(f, parent, loadFonts, fontFiles, warnings));
                // ParseTextLine supplies alignment, position and direction; the with-expression
                // then replaces text and style. The two flags record whether either spelling of
                // the alignment or position attributes was present at all.
                lines.Add(ParseTextLine(textEl) with
                {
                    Text = text,
                    Runs = runs,
                    Style = style,
                    VerticalAuthored = textEl.Attributes().Any(a =>
                        a.Name.LocalName is "Valign" or "VAlign" or "Vposition" or "VPosition"),
                    HorizontalAuthored = textEl.Attributes().Any(a =>
                        a.Name.LocalName is "Halign" or "HAlign" or "Hposition" or "HPosition"),
                });
            }

            // The event takes the first line's style. With no lines, the Font chain around the
            // Subtitle element is resolved instead.
            TimedTextStyle eventStyle = lines.Count > 0 && lines[0].Style is not null
                ? lines[0].Style!
                : TimedTextSpans.StyleChain(
                    subEl,
                    rootStyle,
                    (f, parent) => ResolveStyle(f, parent, loadFonts, fontFiles, warnings));

            // The images dictionary is shared across all events, so it gathers every resolved
            // image for the track.
            ImmutableArray<TimedTextImage> eventImages = TimedTextImages.Parse(
                subEl, ImageResolver, images, warnings, spot);

            // A cue with no picture and only empty text shows nothing, so the
            // timing checks do not apply to it.
            bool blank = eventImages.Length == 0
                && lines.Count > 0 && lines.TrueForAll(l => string.IsNullOrEmpty(l.Text));
            // The pattern binds as reel is (null or <= 1). The offset is measured from StartTime
            // before the absent-StartTime fix below. For example, StartTime 01:00:00:00 and TimeIn
            // 01:00:03:12 give 3.5 s, which warns.
            if (!blank && events.Count == 0 && reel is null or <= 1 && ti - startTime < TimeSpan.FromSeconds(4))
                warnings.Add($"Subtitle SpotNumber={spot} TimeIn {ti} is before 00:00:04:00 on the first reel (SMPTE RDD 52 §7.2.4)");
            // Duration is rounded to whole frames. For example, 0.5 s at 24 fps is 12 frames,
            // which warns.
            if (!blank && Math.Round((to - ti).TotalSeconds * fps) < 15)
                warnings.Add($"Subtitle SpotNumber={spot} lasts {Math.Round((to - ti).TotalSeconds * fps)} frames, under the 15-frame minimum (SMPTE RDD 52 §7.2.5)");
            if (!blank)
            {
                // The comparison skips filler events, so a blank cue between two real cues does
                // not hide a short gap.
                TimedTextEvent? previous = events.LastOrDefault(
                    e => !e.IsEmptyFiller);
                // Overlapping cues, where TimeIn is before the previous TimeOut, are not checked
                // here. For example, a previous end of 10.000 s and a TimeIn of 10.042 s at 24 fps
                // is a 1-frame gap and warns.
                if (previous is not null && ti >= previous.TimeOut)
                {
                    double gapFrames = Math.Round((ti - previous.TimeOut).TotalSeconds * fps);
                    if (gapFrames < 2)
                        warnings.Add($"Subtitle SpotNumber={spot} starts {gapFrames} frame(s) after the previous cue ends, under the 2-frame gap (SMPTE RDD 52 §7.2.5)");
                }
            }
            // The line count is checked even for blank cues; the event is still kept either way.
            if (lines.Count > 3)
                warnings.Add($"Subtitle SpotNumber={spot} has {lines.Count} lines, over the 3-line maximum (SMPTE RDD 52 §7.2.6 / §7.2.7)");

            // Events that drew warnings are still added, and ImageRef holds only the first image's
            // reference.
            events.Add(new TimedTextEvent(
                SpotNumber: spot,
                TimeIn: ti,
                TimeOut: to,
                FadeIn: fadeUp,
                FadeOut: fadeDown,
                Lines: lines.ToImmutableArray(),
                Style: eventStyle,
                ImageRef: eventImages.Length > 0 ? eventImages[0].Reference : null)
            {
                FadesAuthored = subEl.Attribute("FadeUpTime") is not null || subEl.Attribute("FadeDownTime") is not null,
                Images = eventImages,
            });
        }

        // This gathers each distinct font ID used by any run or line style of non-filler events,
        // including null IDs, which the next check skips.
        foreach (string? referenced in events
                     .Where(e => !e.IsEmptyFiller)
                     .SelectMany(e => e.Lines.SelectMany(l =>
                         l.Runs.Select(r => r.Style.FontId).Append(l.Style?.FontId)))
                     .Distinct(StringComparer.Ordinal))
        {
            // Only IDs declared by a LoadFont but lacking resolved bytes are reported; IDs never
            // declared produce no warning here.
            if (!string.IsNullOrEmpty(referenced) && !fontFiles.ContainsKey(referenced)
                && loadFonts.TryGetValue(referenced, out string? lfUri))
            {
                warnings.Add($"LoadFont '{referenced}' ({lfUri}) referenced but font file not present - using Arial fallback");
            }
        }

        // events[0] is the first kept event in document order, even a blank one. A missing
        // StartTime becomes one hour only when that TimeIn is at or past one hour; otherwise it
        // stays zero and a warning is added.
        if (startTimeMissing && events.Count > 0 && events[0].TimeIn >= TimeSpan.FromHours(1))
            startTime = TimeSpan.FromHours(1);
        else if (startTimeMissing && events.Count > 0)
            warnings.Add("StartTime is absent, so the timeline starts at 01:00:00:00 (ST 428-7 §5.10), but the first TimeIn is earlier; read as starting at 00:00:00:00");

        // Any namespace containing neither "/2007/" nor "/2010/", including no namespace, is
        // reported as Xml2014.
        return new TimedTextTrack(
            Id: id,
            Language: language,
            Kind: kind,
            Source: TimedTextSource.SmpteXml,
            ReelNumber: reel,
            EditRate: editRate,
            TimeCodeRateFps: fps,
            StartTime: startTime,
            FontFiles: fontFiles.ToImmutableDictionary(StringComparer.Ordinal),
            ImageResources: images.ToImmutableDictionary(StringComparer.Ordinal),
            Events: events.ToImmutableArray(),
            Warnings: warnings.ToImmutableArray())
        {
            Standard = root.Name.NamespaceName.Contains("/2007/") ? SubtitleStandard.Xml2007
                : root.Name.NamespaceName.Contains("/2010/") ? SubtitleStandard.Xml2010
                : SubtitleStandard.Xml2014,
        };
    }

    // ── XML helpers ────────────────────────────────────────────────────────

    private static string? GetLocalText(XElement root, string localName)
    {
        // Searches the whole document, not just direct children, and ignores the namespace, so the
        // first element with that local name anywhere wins.
        var el = root.Descendants().FirstOrDefault(e => e.Name.LocalName == localName);
        var s = el?.Value;
        // Empty text gives null, but whitespace-only text trims to an empty string, which callers
        // treat as present.
        return string.IsNullOrEmpty(s) ? null : s.Trim();
    }

    private static Guid ParseUrnGuidOrNew(string? urn)
    {
        if (string.IsNullOrWhiteSpace(urn)) return Guid.NewGuid();
        var s = urn.Trim();
        // The urn:uuid: prefix is matched case-insensitively; a bare GUID is accepted as well.
        if (s.StartsWith("urn:uuid:", StringComparison.OrdinalIgnoreCase))
            s = s["urn:uuid:".Length..];
        return Guid.TryParse(s, out var g) ? g : Guid.NewGuid();
    }

    /// <summary>Map one Font element (any nesting depth) onto a TimedTextStyle, inheriting unspecified attributes from <paramref name="parent"/>.</summary>
    private static TimedTextStyle ResolveStyle(
        XElement fontEl,
        TimedTextStyle parent,
        Dictionary<string, string> loadFonts,
        Dictionary<string, byte[]> fontFiles,
        List<string> warnings)
    {
        if (fontEl is null) return parent;

        // Unlike LoadFont, a lowercase "id" attribute is not read here, and a missing ID inherits
        // the parent's font.
        string fontId = fontEl.Attribute("ID")?.Value ?? fontEl.Attribute("Id")?.Value ?? parent.FontId;
        double size = ParseDouble(fontEl.Attribute("Size")?.Value, parent.SizePt);
        FontWeight weight = ParseWeight(fontEl.Attribute("Weight")?.Value, parent.Weight);
        string? italicAttr = fontEl.Attribute("Italic")?.Value;
        // Besides yes, italic, true and 1, any other non-blank value gives false rather than
        // inheriting the parent value.
        bool italic = ParseBoolYesNo(italicAttr, parent.Italic);
        // The values "left" and "right" also count as italic. For example, Italic="right" gives
        // italic true and italicLeft false, while Italic="no" turns off an inherited italic.
        if (!italic) { string? ia = italicAttr?.Trim(); italic = ia is "left" or "right"; }
        bool italicLeft = italicAttr is null ? parent.ItalicLeft : italicAttr.Trim() == "left";
        Color color = ParseColor(fontEl.Attribute("Color")?.Value, parent.FillColor);
        EffectKind effect = ParseEffect(fontEl.Attribute("Effect")?.Value, parent.Effect);
        Color effectColor = ParseColor(fontEl.Attribute("EffectColor")?.Value, parent.EffectColor);
        double effectSizePt = ParseDouble(fontEl.Attribute("EffectSize")?.Value, parent.EffectSizePt);

        var style = new TimedTextStyle(
            FontId: fontId,
            FontFamilyHint: parent.FontFamilyHint,
            SizePt: size,
            Weight: weight,
            Italic: italic,
            FillColor: color,
            Effect: effect,
            EffectColor: effectColor,
            EffectSizePt: effectSizePt) { ItalicLeft = italicLeft };
        // EffectSize is read a second time as an em value, kept only when it is non-negative. For
        // example, EffectSize="-1" sets EffectSizePt to -1 while EffectSizeEm stays inherited.
        style = style with
        {
            EffectSizeEm = fontEl.Attribute("EffectSize")?.Value is { } es && double.TryParse(es.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double esem) && esem >= 0 ? esem : parent.EffectSizeEm,
        };
        return TimedTextSpans.WithSpanAttributes(style, fontEl, parent);
    }

    // ── value parsers ─────────────────────────────────────────────────────

    private static TimeSpan DefaultFade(double fps)
        => TimedTextTimecode.ParseHmsfOrZero("00:00:00:02", fps);

    /// <summary>
    /// A missing alignment gives Center and a missing position gives 0. These come from the Text
    /// element alone, not from any Font ancestor.
    /// </summary>
    private static TimedTextLine ParseTextLine(XElement textEl)
    {
        string text = TimedTextLayout.Displayed(textEl.Value);
        VAlign valign = ParseVAlign(Attr(textEl, "Valign", "VAlign"));
        double vpos = ParseDouble(Attr(textEl, "Vposition", "VPosition"), 0);
        HAlign halign = ParseHAlign(Attr(textEl, "Halign", "HAlign"));
        double hpos = ParseDouble(Attr(textEl, "Hposition", "HPosition"), 0);
        TextDirection direction = TextDirections.Parse(textEl.Attribute("Direction")?.Value);
        return new TimedTextLine(text, valign, vpos, halign, hpos, direction);
    }

    /// <summary>
    /// The first spelling is preferred when both attributes are present.
    /// </summary>
    private static string? Attr(XElement e, string smpteName, string interopName)
        => e.Attribute(smpteName)?.Value ?? e.Attribute(interopName)?.Value;

    /// <summary>
    /// A value containing a colon is read as a timecode, and any other value as a frame count. For
    /// example, "20" and "00:00:00:20" both mean 20 frames.
    /// </summary>
    private static TimeSpan ParseFade(string? s, double fps)
        => string.IsNullOrEmpty(s)
            ? TimedTextTimecode.FramesToTimeSpan(s, fps)
            : s.Contains(':') ? TimedTextTimecode.ParseHmsfOrZero(s, fps) : TimedTextTimecode.FramesToTimeSpan(s, fps);

    /// <summary>
    /// Anything blank or non-numeric falls back to the inherited value.
    /// </summary>
    private static double ParseDouble(string? s, double fallback)
        => string.IsNullOrWhiteSpace(s) || !double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? fallback : v;

    /// <summary>
    /// Any non-blank value other than "bold" gives Normal, so Weight="normal" clears an inherited
    /// bold.
    /// </summary>
    private static FontWeight ParseWeight(string? s, FontWeight fallback)
        => string.IsNullOrWhiteSpace(s) ? fallback
            : s!.Trim().Equals("bold", StringComparison.OrdinalIgnoreCase) ? FontWeight.Bold : FontWeight.Normal;

    private static bool ParseBoolYesNo(string? s, bool fallback)
    {
        if (string.IsNullOrWhiteSpace(s)) return fallback;
        var t = s.Trim();
        return t.Equals("yes", StringComparison.OrdinalIgnoreCase)
            || t.Equals("italic", StringComparison.OrdinalIgnoreCase)
            || t.Equals("true", StringComparison.OrdinalIgnoreCase)
            || t.Equals("1", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts exactly eight hex digits, AARRGGBB, after an optional '#'. For example, "FFFF0000"
    /// is opaque red, while a six-digit value falls back.
    /// </summary>
    private static Color ParseColor(string? s, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(s)) return fallback;
        var t = s.Trim();
        if (t.StartsWith("#", StringComparison.Ordinal)) t = t.Substring(1);
        if (t.Length != 8) return fallback;
        // AARRGGBB hex string.
        return !uint.TryParse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint raw)
            ? fallback
            : Color.FromArgb(unchecked((int)raw));
    }

    /// <summary>
    /// An unknown effect name keeps the inherited effect, unlike the alignment parsers, which reset
    /// to Center.
    /// </summary>
    private static EffectKind ParseEffect(string? s, EffectKind fallback)
    {
        if (string.IsNullOrWhiteSpace(s)) return fallback;
        return s.Trim().ToLowerInvariant() switch
        {
            "border" => EffectKind.Border,
            "shadow" => EffectKind.Shadow,
            "none" => EffectKind.None,
            _ => fallback,
        };
    }

    /// <summary>
    /// Blank or unknown values give Center, never an inherited value.
    /// </summary>
    private static VAlign ParseVAlign(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return VAlign.Center;
        return s.Trim().ToLowerInvariant() switch
        {
            "top" => VAlign.Top,
            "center" => VAlign.Center,
            "bottom" => VAlign.Bottom,
            _ => VAlign.Center,
        };
    }

    /// <summary>
    /// Blank or unknown values give Center, the same default as the vertical parser.
    /// </summary>
    private static HAlign ParseHAlign(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return HAlign.Center;
        return s.Trim().ToLowerInvariant() switch
        {
            "left" => HAlign.Left,
            "center" => HAlign.Center,
            "right" => HAlign.Right,
            _ => HAlign.Center,
        };
    }
}
