using System.Collections.Immutable;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace SelreRa.Core.TimedText.Loaders;

/// <summary>
/// Parser for Interop subtitle XML - the pre-SMPTE format used by older DCPs.
///
/// <para>
/// Per-Font inheritance chain: the first LoadFont id is the root default FontId. Each
/// &lt;Text&gt; reads its enclosing &lt;Font&gt;'s Size/Color/Weight/Italic/Effect as overrides -
/// see <c>ResolveStyle</c>.
/// </para>
///
/// <para>
/// TimeIn/TimeOut are taken as they stand; no per-reel offset is applied.
/// </para>
/// </summary>
public sealed class InteropSubtitleXmlLoader : ITimedTextLoader {
    private const double DefaultFps = 24.0;

    public TimedTextSource Source => TimedTextSource.InteropXml;

    /// <summary>Optional resolver for the font file behind a <c>LoadFont</c> URI; <see langword="null"/> -> Arial fallback + warning.</summary>
    public System.Func<string, byte[]>? FontResolver { get; init; }

    /// <summary>Optional resolver for an embedded PNG behind &lt;Subtitle&gt;/&lt;Image&gt;.</summary>
    public System.Func<string, byte[]>? ImageResolver { get; init; }

    public async Task<TimedTextTrack> LoadAsync(string resourcePath, TimedTextResourceLocator? locator, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(resourcePath)) {
            throw new ArgumentException("resourcePath is required", nameof(resourcePath));
        }
        if (!File.Exists(resourcePath)) {
            throw new FileNotFoundException("Interop subtitle XML not found", resourcePath);
        }

        // Offload the synchronous XML parse to the thread pool so the caller's context never
        // blocks on the parse.
        XDocument doc;
        // The stream stays open until the awaited parse finishes. The token only stops the work if
        // it is cancelled before the task starts.
        using (var stream = File.OpenRead(resourcePath))
            doc = await Task.Run(() => XDocument.Load(stream, LoadOptions.PreserveWhitespace), ct);

        // Cancellation is checked again after the parse, because the parse itself does not observe
        // the token.
        ct.ThrowIfCancellationRequested();

        var root = doc.Root ?? throw new InvalidDataException("Interop subtitle XML has no root element: " + resourcePath);

        var subtitleId = ParseGuidOrNew(GetLocalText(root, "SubtitleID"));
        var language = GetLocalText(root, "Language");
        if (string.IsNullOrWhiteSpace(language))
            language = "??";

        // Interop carries no EditRate; assume 24/1 fps.
        double fps = DefaultFps;
        // This is kept in step with DefaultFps, because the track reports both values.
        const string editRateString = "24 1";

        TimeSpan reelOffset = TimeSpan.Zero;

        int? reel = null;
        // A missing or non-numeric ReelNumber leaves the reel unset unless the locator supplies
        // one.
        if (int.TryParse(GetLocalText(root, "ReelNumber"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var r))
            reel = r;
        // A positive reel number from the locator overrides the ReelNumber written in the
        // document.
        if (locator is not null && locator.ReelNumber > 0)
            reel = locator.ReelNumber;

        var kind = locator?.Kind ?? TimedTextKind.Subtitle;

        // Build an id->URI map of every &lt;LoadFont&gt; anywhere under the root. The first id
        // seen becomes the default font.
        var loadFonts = new Dictionary<string, string>(StringComparer.Ordinal);
        string? firstLoadedFontId = null;
        foreach (var fEl in root.Descendants().Where(e => e.Name.LocalName == "LoadFont"))
        {
            // Three spellings of the attribute name are accepted. A LoadFont without an id is
            // ignored, and a repeated id keeps the last URI while the first id seen stays the
            // default.
            var id = fEl.Attribute("Id")?.Value ?? fEl.Attribute("ID")?.Value ?? fEl.Attribute("id")?.Value ?? "";
            if (string.IsNullOrEmpty(id)) continue;
            var uri = fEl.Attribute("URI")?.Value ?? fEl.Attribute("Uri")?.Value ?? fEl.Attribute("uri")?.Value ?? "";
            loadFonts[id] = uri.Trim();
            if (firstLoadedFontId is null) firstLoadedFontId = id;
        }


        // Resolve font files via caller-supplied resolver. Missing -> Arial fallback + warning.
        var warnings = new List<string>();
        var imageBytes = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        var fontFiles = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var (id, uri) in loadFonts) {
            byte[]? bytes = null;
            // A resolver that throws is treated the same as one that returns nothing. A null or
            // empty result leaves the font out of fontFiles, which later triggers the Arial
            // warning.
            try { if (!string.IsNullOrEmpty(uri)) bytes = FontResolver?.Invoke(uri); } catch { bytes = null; }
            if (bytes is { Length: > 0 }) fontFiles[id] = bytes;
        }

        // Root default style: the first LoadFont id is the default FontId.
        var defaultStyle = TimedTextStyle.Default with { FontId = firstLoadedFontId };

        // Walk all &lt;Subtitle&gt; elements

        var events = new List<TimedTextEvent>();
        // The matches are collected first, so the list is fixed before any events are built.
        foreach (var subEl in root.Descendants().Where(e => e.Name.LocalName == "Subtitle").ToList())
        {
            ct.ThrowIfCancellationRequested();

            // SpotNumber fallback: document order.
            int spotNumber = 0;
            // The fallback counts only events already accepted. Skipped subtitles do not use up a
            // number, and a fallback can equal a number authored elsewhere in the file.
            if (!int.TryParse(subEl.Attribute("SpotNumber")?.Value,
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out spotNumber))
                spotNumber = events.Count + 1;

            if (!TimedTextTimecode.TryParseInterop(subEl.Attribute("TimeIn")?.Value, out var tIn)) {
                warnings.Add($"Subtitle SpotNumber={spotNumber} has malformed TimeIn '{subEl.Attribute("TimeIn")?.Value}' (expected HH:MM:SS:TTT ticks or HH:MM:SS.sss) - skipped");
                continue;
            }
            if (!TimedTextTimecode.TryParseInterop(subEl.Attribute("TimeOut")?.Value, out var tOut)) {
                warnings.Add($"Subtitle SpotNumber={spotNumber} has malformed TimeOut '{subEl.Attribute("TimeOut")?.Value}' (expected HH:MM:SS:TTT ticks or HH:MM:SS.sss) - skipped");
                continue;
            }

            // Fade durations: parsed from the Interop fade notation and clamped to 8 seconds;
            // absent attributes use the layout default.
            var fadeUp = subEl.Attribute("FadeUpTime") is { } fadeUpAttr ? ClampFade(TimedTextTimecode.InteropFadeToTimeSpan(fadeUpAttr.Value)) : TimedTextLayout.DefaultFade;
            var fadeDown = subEl.Attribute("FadeDownTime") is { } fadeDownAttr ? ClampFade(TimedTextTimecode.InteropFadeToTimeSpan(fadeDownAttr.Value)) : TimedTextLayout.DefaultFade;

            // Lines: each outermost &lt;Text&gt; is a line holder.
            var lines = new List<TimedTextLine>();
            // Only outermost Text elements become lines. Nested Text is left to TimedTextSpans, so
            // it becomes runs within its outer line instead of extra lines.
            foreach (var textEl in subEl.Descendants().Where(e =>
                         e.Name.LocalName == "Text" && !e.Ancestors().Any(a => a.Name.LocalName == "Text"))) {
                var run = TimedTextSpans.StyleChain(textEl, defaultStyle, (f, p) => ResolveStyle(f, p, loadFonts, fontFiles, warnings));
                var (spanRuns, spanText) = TimedTextSpans.Runs(textEl, run, (f, p) => ResolveStyle(f, p, loadFonts, fontFiles, warnings));
                lines.Add(ParseTextLine(textEl) with {
                    Text = spanText,
                    Runs = spanRuns,
                    Style = run,
                    VerticalAuthored = textEl.Attributes().Any(a => a.Name.LocalName is "Valign" or "VAlign" or "Vposition" or "VPosition"),
                    HorizontalAuthored = textEl.Attributes().Any(a => a.Name.LocalName is "Halign" or "HAlign" or "Hposition" or "HPosition")
                });
            }

            // The event carries the first line's STYLE (its Runs hold the styled spans); each
            // line stays the source of truth for its own raw text, runs, alignment and position.
            var style = lines.Count > 0 && lines[0].Style is { } firstStyle ? firstStyle : TimedTextSpans.StyleChain(subEl, defaultStyle, (f, p) => ResolveStyle(f, p, loadFonts, fontFiles, warnings));

            // A subtitle without images whose lines are all empty skips the timing checks.
            var images = TimedTextImages.Parse(subEl, ImageResolver, imageBytes, warnings, spotNumber);
            // A subtitle is blank only when it has at least one line. A subtitle with neither Text
            // nor images is not blank, so it still gets the timing checks.
            var blankText = images.Length == 0
                && lines.Count > 0 && lines.TrueForAll(l => string.IsNullOrEmpty(l.Text));

            // ISDCF Doc 9 compliance checks. Soft warnings only - the parser never rejects a
            // subtitle for being out of spec. Thresholds:
            //  - 4-second safe-zone boundary applies to the FIRST subtitle event in the reel only.
            //  - 500ms minimum duration applies to all subtitle events.
            //  - 3-line maximum applies to all subtitle events.
            if (!blankText && events.Count == 0 && tIn < TimeSpan.FromSeconds(4))
                warnings.Add($"Subtitle SpotNumber={spotNumber} TimeIn {tIn} is before the ISDCF Doc 9 safe boundary of 00:00:04:00");
            if (!blankText && (tOut - tIn) < TimeSpan.FromMilliseconds(500))
                warnings.Add($"Subtitle SpotNumber={spotNumber} duration {(tOut - tIn).TotalMilliseconds:F0}ms is below the ISDCF Doc 9 minimum of 500ms");
            // The line-count check runs even for blank subtitles.
            if (lines.Count > 3)
                warnings.Add($"Subtitle SpotNumber={spotNumber} has {lines.Count} lines, ISDCF Doc 9 maximum is 3");

            events.Add(new TimedTextEvent(
                SpotNumber: spotNumber,
                TimeIn: tIn,
                TimeOut: tOut,
                FadeIn: fadeUp,
                FadeOut: fadeDown,
                Lines: [.. lines],
                Style: style,
                ImageRef: images.Length > 0 ? images[0].Reference : null)
                { FadesAuthored = subEl.Attribute("FadeUpTime") is not null || subEl.Attribute("FadeDownTime") is not null,
                  Images = images });
        }

        return new TimedTextTrack(
            Id: subtitleId,
            Language: language,
            Kind: kind,
            Source: TimedTextSource.InteropXml,
            ReelNumber: reel,
            EditRate: editRateString,
            TimeCodeRateFps: fps,
            StartTime: reelOffset,
            FontFiles: fontFiles.ToImmutableDictionary(StringComparer.Ordinal),
            ImageResources: imageBytes.ToImmutableDictionary(StringComparer.Ordinal),
            Events: [.. events],
            Warnings: [.. warnings]) { Standard = SubtitleStandard.Interop };
    }

    private static string? GetLocalText(XElement root, string localName)
    {
        var el = root.Descendants().FirstOrDefault(e => e.Name.LocalName == localName);
        var raw = el?.Value;
        // This returns the first match at any depth, not only a direct child. Whitespace-only text
        // trims to an empty string, which callers treat as missing.
        return string.IsNullOrEmpty(raw) ? null : raw.Trim();
    }

    private static Guid ParseGuidOrNew(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return Guid.NewGuid();
        var trimmed = id.Trim();
        // A value such as "urn:uuid:" followed by a GUID is reduced to the bare GUID. Anything
        // that still fails to parse gets a fresh random id, so the track id changes from one load
        // to the next.
        if (trimmed.StartsWith("urn:uuid:", StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed["urn:uuid:".Length..];
        return Guid.TryParse(trimmed, out var g) ? g : Guid.NewGuid();
    }

    /// <summary>
    /// Applies a &lt;Font&gt; element's overrides (Size/Color/Weight/Italic/Effect) on top of the
    /// parent chain. Missing attributes fall back to the parent's value.
    /// </summary>
    private static TimedTextStyle ResolveStyle(
        XElement? fontEl,
        TimedTextStyle parent,
        Dictionary<string, string> loadFonts,
        Dictionary<string, byte[]> fontFiles,
        List<string> warnings)
    {
        if (fontEl is null) return parent; // no Font at this level -> inherit

        // Font id resolution: the Font's own Id wins; the parent's id is used only when the
        // Font has none.
        var fontId = fontEl.Attribute("Id")?.Value ?? fontEl.Attribute("ID")?.Value ?? parent.FontId;

        // The warning is raised only for ids that were declared by a LoadFont. An id with no
        // LoadFont entry falls back silently.
        if (!string.IsNullOrEmpty(fontId) && !fontFiles.ContainsKey(fontId) && loadFonts.TryGetValue(fontId, out var uri)) {
            var msg = $"LoadFont '{fontId}' ({uri}) referenced but font file not present - using Arial fallback";
            // ResolveStyle runs for every Font level of every line and span. The exact-text check
            // keeps one warning per missing font instead of one per use.
            if (!warnings.Contains(msg)) warnings.Add(msg);
        }

        var sizePt = ParseDouble(fontEl.Attribute("Size")?.Value, parent.SizePt);
        var weight = ParseWeight(fontEl.Attribute("Weight")?.Value, parent.Weight);
        var italic = ParseBoolYesNo(fontEl.Attribute("Italic")?.Value, parent.Italic);
        var fillColor = ParseColor(fontEl.Attribute("Color")?.Value, parent.FillColor);
        var effect = ParseEffect(fontEl.Attribute("Effect")?.Value, parent.Effect);
        var effectColor = ParseColor(fontEl.Attribute("EffectColor")?.Value, parent.EffectColor);
        var effectSizePt = ParseDouble(fontEl.Attribute("EffectSize")?.Value, parent.EffectSizePt);

        // Span-level attributes are layered on by TimedTextSpans.
        return TimedTextSpans.WithSpanAttributes(new TimedTextStyle(
            FontId: fontId,
            FontFamilyHint: parent.FontFamilyHint,
            SizePt: sizePt,
            Weight: weight,
            Italic: italic,
            FillColor: fillColor,
            Effect: effect,
            EffectColor: effectColor,
            EffectSizePt: effectSizePt), fontEl, parent);
    }

    /// <summary>
    /// Only the upper bound is enforced. For example, 12 s becomes 8 s, while shorter values pass
    /// through unchanged.
    /// </summary>
    private static TimeSpan ClampFade(TimeSpan f) => f > TimeSpan.FromSeconds(8) ? TimeSpan.FromSeconds(8) : f;

    /// <summary>
    /// Parses a single &lt;Text&gt; element into a line within the line-DTO model. The Interop
    /// schema uses PascalCase alignment attributes (`VAlign`, `VPosition`, `HAlign`,
    /// `HPosition`) and `Direction`.
    /// </summary>
    private static TimedTextLine ParseTextLine(XElement textEl)
    {
        var text = TimedTextLayout.Displayed(textEl.Value);

        var vAlign = ParseVAlign(textEl.Attribute("VAlign")?.Value);
        // A missing or unparsable position becomes 0.0. Whether it was actually authored is
        // recorded separately through VerticalAuthored and HorizontalAuthored.
        var vPosition = ParseDouble(textEl.Attribute("VPosition")?.Value, 0.0);
        var hAlign = ParseHAlign(textEl.Attribute("HAlign")?.Value);
        var hPosition = ParseDouble(textEl.Attribute("HPosition")?.Value, 0.0);
        var direction = TextDirections.Parse(textEl.Attribute("Direction")?.Value);
        return new TimedTextLine(Text: text, VAlign: vAlign, VPositionPct: vPosition, HAlign: hAlign, HPositionPct: hPosition, Direction: direction);
    }

    private static double ParseDouble(string? s, double fallback) =>
        string.IsNullOrWhiteSpace(s)
            ? fallback
            : double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : fallback;

    private static FontWeight ParseWeight(string? s, FontWeight fallback)
    {
        if (string.IsNullOrWhiteSpace(s)) return fallback;
        var v = s.Trim();
        // Any non-empty value other than "bold" resets the weight to Normal rather than inheriting
        // the parent's weight.
        return v.Equals("bold", StringComparison.OrdinalIgnoreCase) ? FontWeight.Bold : FontWeight.Normal;
    }

    private static bool ParseBoolYesNo(string? s, bool fallback)
    {
        if (string.IsNullOrWhiteSpace(s)) return fallback;
        var v = s.Trim();
        // Any non-empty value outside this list turns italics off rather than inheriting the
        // parent's setting.
        return v.Equals("yes", StringComparison.OrdinalIgnoreCase)
               || v.Equals("italic", StringComparison.OrdinalIgnoreCase)
               || v.Equals("true", StringComparison.OrdinalIgnoreCase)
               || v.Equals("1", StringComparison.OrdinalIgnoreCase);
    }

    private static Color ParseColor(string? s, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(s)) return fallback;
        var t = s.Trim();
        if (t.StartsWith("#", StringComparison.Ordinal)) t = t[1..];
        if (t.Length != 8) return fallback;
        if (!uint.TryParse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) return fallback;
        // The eight hex digits are read as AARRGGBB. For example, "FF FFFF00" without the space
        // becomes alpha 255 with yellow. A six-digit RGB value fails the length check and keeps
        // the parent colour.
        return Color.FromArgb((int)v);
    }

    private static EffectKind ParseEffect(string? s, EffectKind fallback)
    {
        if (string.IsNullOrWhiteSpace(s)) return fallback;
        return s.Trim().ToLowerInvariant() switch
        {
            "none" => EffectKind.None,
            "border" => EffectKind.Border,
            "shadow" => EffectKind.Shadow,
            _ => fallback
        };
    }

    private static VAlign ParseVAlign(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return VAlign.Center;
        return s.Trim().ToLowerInvariant() switch
        {
            "top" => VAlign.Top,
            "center" => VAlign.Center,
            "bottom" => VAlign.Bottom,
            _ => VAlign.Center
        };
    }

    private static HAlign ParseHAlign(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return HAlign.Center;
        return s.Trim().ToLowerInvariant() switch
        {
            "left" => HAlign.Left,
            "center" => HAlign.Center,
            "right" => HAlign.Right,
            _ => HAlign.Center
        };
    }
}
