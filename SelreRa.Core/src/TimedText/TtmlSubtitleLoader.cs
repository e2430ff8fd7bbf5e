using System.Collections.Immutable;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace SelreRa.Core.TimedText;

/// <summary>
/// Parses a W3C timed-text <c>.ttml</c> subtitle document into a <see cref="TimedTextTrack"/>. Tracks default to
/// <see cref="TimedTextKind.Subtitle"/>; the <see cref="TimedTextResourceLocator"/> argument supplies the
/// classification and language when the caller already knows them.
/// </summary>
/// <remarks>
/// <para>
/// Only the TTML <i>subset</i> the burn pipeline actually consumes is parsed: <c>&lt;p&gt;</c> cues with
/// <c>begin</c> / <c>end</c> / <c>dur</c> (clock-time or offset form), flattened to text lines.
/// Styling, regions and animations are ignored; every line gets the bottom-centre default placement.
/// Frame-based times resolve against the document's <c>frameRate</c> attribute, falling back to <c>25.0</c>.
/// </para>
/// <para>
/// Shared by the sidecar-caption path (<see cref="CaptionSourceDiscovery"/>), alongside
/// <see cref="SrtSubtitleLoader"/> / <see cref="WebVttSubtitleLoader"/>.
/// </para>
/// </remarks>
public sealed class TtmlSubtitleLoader : ITimedTextLoader
{
    // Offset-count time expression, e.g. "5.5s", "5000ms", "120f", "10000000t".
    private static readonly Regex Offset = new(
        @"^(?<v>\d+(\.\d+)?)(?<u>h|ms|m|s|f|t)$",
        RegexOptions.Compiled);

    // Clock-time expression, e.g. "00:00:05", "00:00:05.500", "00:00:05:12".
    private static readonly Regex Clock = new(
        @"^(\d{1,}):(\d{2}):(\d{2})(?:([.:])(\d+))?$",
        RegexOptions.Compiled);

    private static readonly Regex Ws = new(@"\s+", RegexOptions.Compiled);

    /// <inheritdoc />
    public TimedTextSource Source => TimedTextSource.Ttml;

    /// <inheritdoc />
    public async Task<TimedTextTrack> LoadAsync(
        string resourcePath, TimedTextResourceLocator locator, CancellationToken ct = default)
    {
        string content = await File.ReadAllTextAsync(resourcePath, ct).ConfigureAwait(false);
        return ParseTtml(content, locator);
    }

    /// <summary>Called from tests and from in-memory callers that already hold the document.</summary>
    public static TimedTextTrack ParseTtml(string content, TimedTextResourceLocator? locator = null)
    {
        var events = new List<TimedTextEvent>();
        var warnings = new List<string>();
        XDocument doc;
        // Any XML error becomes a warning on an empty track rather than an exception, so a bad
        // TTML sidecar still loads.
        try { doc = XDocument.Parse(content, LoadOptions.PreserveWhitespace); }
        catch (Exception ex)
        {
            warnings.Add($"TTML parse failed: {ex.Message}");
            return SrtSubtitleLoader.BuildTrack(events, warnings, TimedTextSource.Ttml, locator);
        }

        if (doc.Root == null)
            return SrtSubtitleLoader.BuildTrack(events, warnings, TimedTextSource.Ttml, locator);

        // Document-level frame rate, used to resolve frame-count ("f") offsets and the
        // frames field of clock times.
        double docFps = 25.0;
        // Matched by local name so the attribute is found whatever namespace prefix it carries. A
        // missing, unparseable, zero or negative rate keeps 25.0.
        XAttribute? vAttr = doc.Root.Attributes().FirstOrDefault(a => a.Name.LocalName == "frameRate");
        if (vAttr != null && double.TryParse(vAttr.Value, NumberStyles.Any,
            CultureInfo.InvariantCulture, out double v) && v > 0) docFps = v;

        // Document-level tick rate, used to resolve tick-count ("t") offsets. Without a positive
        // rate, tick offsets stay unparseable.
        double docTick = 0.0;
        XAttribute? tAttr = doc.Root.Attributes().FirstOrDefault(a => a.Name.LocalName == "tickRate");
        if (tAttr != null && double.TryParse(tAttr.Value, NumberStyles.Any,
            CultureInfo.InvariantCulture, out double tr) && tr > 0) docTick = tr;

        // The document language is used only when the caller passes no locator; a sidecar's
        // filename language always takes precedence.
        string? docLang = doc.Root.Attributes().FirstOrDefault(a => a.Name.LocalName == "lang")?.Value;

        // Walk every <p>. Walking by descendant axis catches nested cue groupings (<div> > <p>)
        // without depending on a specific document skeleton.
        int outIndex = 0;
        foreach (var p in doc.Descendants().Where(e => e.Name.LocalName == "p"))
        {
            string? beginAttr = AttrLocal(p, "begin");
            string? endAttr   = AttrLocal(p, "end");
            string? durAttr   = AttrLocal(p, "dur");
            // A <p> with no begin is skipped silently, with no warning, unlike an unparseable
            // begin.
            if (beginAttr == null) continue;

            if (!TryParseTime(beginAttr, docFps, docTick, out TimeSpan wallBegin))
            {
                warnings.Add($"Unparseable TTML begin '{beginAttr}' — cue skipped.");
                continue;
            }

            TimeSpan wallEnd;
            // An end that fails to parse falls back to dur when present, so end wins over dur only
            // when it is valid. Times are not offset by any parent begin.
            if (endAttr != null && TryParseTime(endAttr, docFps, docTick, out TimeSpan ep))
                wallEnd = ep;
            else if (durAttr != null && TryParseTime(durAttr, docFps, docTick, out TimeSpan dur))
                wallEnd = wallBegin + dur;
            else
            {
                // A cue with neither a usable end nor dur is dropped rather than given an
                // open-ended duration.
                warnings.Add($"TTML <p> at {beginAttr} has no resolvable end/dur — cue skipped.");
                continue;
            }

            // Body text: walk the <p>'s descendants in document order, flattening inline runs to a
            // single string. <br/> becomes a newline, so the text splits into caption lines; runs
            // of whitespace inside each line collapse to a single space and empty lines are dropped.
            var lines = FlattenText(p).Split('\n')
                .Select(l => Ws.Replace(l, " ").Trim())
                .Where(l => l.Length > 0)
                .Select(l => new TimedTextLine(l, VAlign.Bottom, 8.0, HAlign.Center, 0.0, TextDirection.Ltr))
                .ToImmutableArray();

            // Indices count accepted cues only, starting at 1, in document order of the <p>
            // elements.
            outIndex++;
            events.Add(new TimedTextEvent(
                SpotNumber: outIndex,
                TimeIn: wallBegin,
                TimeOut: wallEnd,
                FadeIn: TimeSpan.Zero,
                FadeOut: TimeSpan.Zero,
                Lines: lines,
                Style: TimedTextStyle.Default,
                ImageRef: null));
        }

        // A provided locator is used unchanged, even if its language differs from the document's
        // own.
        var resolvedLocator = locator;
        if (resolvedLocator == null && !string.IsNullOrWhiteSpace(docLang))
            resolvedLocator = new TimedTextResourceLocator(
                TimedTextKind.Subtitle, 0, docLang, "", null, "");

        return SrtSubtitleLoader.BuildTrack(events, warnings, TimedTextSource.Ttml, resolvedLocator);
    }

    private static string? AttrLocal(XElement e, string local) =>
        e.Attributes().FirstOrDefault(a => a.Name.LocalName == local)?.Value;

    // A tick-count offset ("10000000t") is resolved with the document's tick rate.
    private static bool TryParseTime(string s, double fps, double tickRate, out TimeSpan ts)
    {
        Match m = Offset.Match(s.Trim());
        if (m.Success && m.Groups["u"].Value == "t" && tickRate > 0)
        {
            ts = TimeSpan.FromSeconds(double.Parse(m.Groups["v"].Value, CultureInfo.InvariantCulture) / tickRate);
            return true;
        }
        return TryParseTime(s, fps, out ts);
    }

    private static string FlattenText(XElement p)
    {
        var sb = new StringBuilder();
        Walk(p, sb);
        return sb.ToString();
    }

    private static void Walk(XElement el, StringBuilder sb)
    {
        foreach (var node in el.Nodes())
        {
            switch (node)
            {
                // Text is appended with source newlines turned into spaces; whitespace is collapsed
                // later per line, so indentation from the XML layout does not reach the output.
                case XText t: sb.Append(t.Value.Replace('\n', ' ')); break;
                // A <br> of any namespace starts a new line; other elements are descended into, so
                // spans keep their text.
                case XElement e when e.Name.LocalName == "br": sb.Append('\n'); break;
                case XElement e: Walk(e, sb); break;
            }
        }
    }

    /// <summary>
    /// Resolves a TTML time expression to a <see cref="TimeSpan"/> against <paramref name="fps"/>:
    /// <list type="bullet">
    ///   <item><c>"1h"</c> / <c>"2m"</c> / <c>"5.5s"</c> / <c>"5000ms"</c> / <c>"5000f"</c> — offset-count forms.</item>
    ///   <item><c>"HH:MM:SS(.fff)?"</c> / <c>"HH:MM:SS(:NN)?"</c> — clock-time with optional fraction or frames field.</item>
    /// </list>
    /// </summary>
    public static bool TryParseTime(string s, double fps, out TimeSpan ts)
    {
        ts = TimeSpan.Zero;
        if (string.IsNullOrWhiteSpace(s)) return false;
        s = s.Trim();

        // Offset form is tried first. Example at 25 fps: "120f" is 120 / 25 = 4.8 s.
        Match off = Offset.Match(s);
        if (off.Success)
        {
            double v = double.Parse(off.Groups["v"].Value, CultureInfo.InvariantCulture);
            switch (off.Groups["u"].Value)
            {
                case "h":  ts = TimeSpan.FromHours(v); return true;
                case "m":  ts = TimeSpan.FromMinutes(v); return true;
                case "s":  ts = TimeSpan.FromSeconds(v); return true;
                case "ms": ts = TimeSpan.FromMilliseconds(v); return true;
                // A zero or negative rate falls back to 25.0, avoiding a division by zero.
                case "f":  ts = TimeSpan.FromSeconds(v / (fps > 0 ? fps : 25.0)); return true;
                default:   return false;
            }
        }

        Match clock = Clock.Match(s);
        if (!clock.Success) return false;
        int hh = int.Parse(clock.Groups[1].Value, CultureInfo.InvariantCulture);
        int mm = int.Parse(clock.Groups[2].Value, CultureInfo.InvariantCulture);
        int ss = int.Parse(clock.Groups[3].Value, CultureInfo.InvariantCulture);
        double extra = 0.0;
        if (clock.Groups[4].Success)
        {
            string sep = clock.Groups[4].Value;
            string val = clock.Groups[5].Value;
            // A dot gives a decimal fraction of a second; ".5" is 500 ms, not 5 ms.
            if (sep == ".") extra = double.Parse("0." + val, CultureInfo.InvariantCulture) * 1000.0;
            else /* ':' */ extra = int.Parse(val, CultureInfo.InvariantCulture) / (fps > 0 ? fps : 25.0) * 1000.0;
        }
        ts = new TimeSpan(0, hh, mm, ss) + TimeSpan.FromMilliseconds(extra);
        return true;
    }
}
