using System.Collections.Immutable;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SelreRa.Core.TimedText;

/// <summary>
/// Parses a WebVTT (<c>.vtt</c>) document into a <see cref="TimedTextTrack"/>. WebVTT is the W3C-standard
/// HTML5-video caption format — most modern web streaming pipelines emit VTT directly (HLS, DASH, Shaka,
/// video.js, jwplayer), so a producer with a VTT in hand can route it through the same sidecar-discovery
/// path as SRT / TTML without a format conversion. The parser handles the practical WebVTT surface:
/// optional <c>"WEBVTT"</c> magic header, optional cue identifiers, <c>"HH:MM:SS.mmm --&gt; HH:MM:SS.mmm"</c>
/// timings (with the optional trailing cue-settings spec the spec allows but most tools ignore),
/// and inline <c>&lt;c.class&gt;</c> / <c>&lt;i&gt;</c> / <c>&lt;b&gt;</c> / <c>&lt;/&gt;</c> / <c>&lt;v Author&gt;</c>
/// tags — all stripped so the cue body lands as plain text.
/// </summary>
/// <remarks>
/// Like <see cref="SrtSubtitleLoader"/>, WebVTT carries no frame rate (it is a wall-clock cue list),
/// and we route cues through <see cref="TimedTextStyle.Default"/> for burn-style parity with every other
/// loader in the pipeline. The track's <see cref="TimedTextTrack.FrameRate"/> is the shared SRT/VTT
/// placeholder (<c>25.0</c>). <c>NOTE</c> / <c>STYLE</c> / <c>REGION</c> blocks are skipped, and the
/// burn pipeline does not surface per-region styling either.
/// </remarks>
public sealed class WebVttSubtitleLoader : ITimedTextLoader
{
    // WebVTT timing line. The form is "[hh:]mm:ss.mmm --> [hh:]mm:ss.mmm" with an optional trailing
    // cue-settings spec (line / position / size / align) which the parser ignores. The hours component
    // is optional per spec (mm:ss.mmm is legal) and may carry any number of digits.
    private static readonly Regex CueTime = new(
        @"(?:(\d+):)?(\d{2}):(\d{2})\.(\d{1,3})\s*-->\s*(?:(\d+):)?(\d{2}):(\d{2})\.(\d{1,3})",
        RegexOptions.Compiled);

    // Strips every inline tag: WebVTT cue-internal tags (<c.class>, <i>, <b>, <u>, <ruby>, <lang>),
    // voice tags (<v Author> / </v>), closing tags (including </>) and timestamp tags (<00:00:01.500>).
    private static readonly Regex Tag = new(@"<[^>]+>", RegexOptions.Compiled);

    /// <inheritdoc />
    public TimedTextSource Source => TimedTextSource.Vtt;

    /// <inheritdoc />
    public async Task<TimedTextTrack> LoadAsync(
        string resourcePath, TimedTextResourceLocator locator, CancellationToken ct = default)
    {
        string content = await File.ReadAllTextAsync(resourcePath, ct).ConfigureAwait(false);
        return ParseVtt(content, locator);
    }

    /// <summary>
    /// Parses WebVTT <paramref name="content"/> (already-read text). The leading "WEBVTT" magic header
    /// is recognised and skipped; cue blocks separated by blank lines (one or more) are split into
    /// per-block timing + body. The shared <see cref="SrtSubtitleLoader.BuildTrack"/> glue fills in
    /// the track-level metadata (frame rate placeholder, classification from the locator,
    /// empty asset-byte maps).
    /// </summary>
    public static TimedTextTrack ParseVtt(string content, TimedTextResourceLocator? locator = null)
    {
        var events = new List<TimedTextEvent>();
        var warnings = new List<string>();

        // WebVTT shares SRT's blank-line block separator but the document layout differs:
        // the file may carry a one-line "WEBVTT" magic header before any cue blocks, and a
        // body may be preceded by an optional cue-identifier line (which we drop, since WebVTT
        // ids are an authoring aid rather than a player-visible value).
        string normalised = content.Replace("\uFEFF", "").Replace("\r\n", "\n").Replace("\r", "\n").Trim();
        // Same blank-line splitting as SRT: whitespace-only lines separate blocks and runs of them
        // collapse.
        string[] blocks = Regex.Split(normalised, @"\n[ \t]*\n+");

        int outIndex = 0;
        bool seenMagic = false;
        foreach (string block in blocks)
        {
            string trimmed = block.Trim();
            if (trimmed.Length == 0) continue;

            // The first non-empty block is the magic header when one is present; for a file
            // authored without the magic header it is the first actual cue block. NOTE / STYLE /
            // REGION blocks are skipped silently.
            if (!seenMagic)
            {
                seenMagic = true;
                // Only the first non-empty block may be the header; a "WEBVTT" block later is
                // treated like any other block.
                if (trimmed.StartsWith("WEBVTT", StringComparison.Ordinal)) continue;
            }
            // Matched by prefix on the whole block, so a cue identifier beginning with one of
            // these words also drops that cue.
            if (trimmed.StartsWith("NOTE", StringComparison.Ordinal)
                || trimmed.StartsWith("STYLE", StringComparison.Ordinal)
                || trimmed.StartsWith("REGION", StringComparison.Ordinal)) continue;

            string[] lines = trimmed.Split('\n');
            int timingLine = -1;
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].Contains("-->")) { timingLine = i; break; }
            }
            // Blocks without a timing line are skipped without a warning, unlike in the SRT
            // parser.
            if (timingLine < 0) continue;

            // The milliseconds separator must be a dot here; SRT-style commas fail and the cue is
            // warned and skipped.
            Match cueTime = CueTime.Match(lines[timingLine]);
            if (!cueTime.Success)
            {
                warnings.Add($"Unparseable WebVTT timing line skipped: '{lines[timingLine].Trim()}'.");
                continue;
            }

            // Hours are optional; the group is unmatched for short-form "mm:ss.mmm" stamps and
            // reads as zero.
            TimeSpan start = TsVtt(cueTime.Groups[1], cueTime.Groups[2], cueTime.Groups[3], cueTime.Groups[4]);
            TimeSpan stop  = TsVtt(cueTime.Groups[5], cueTime.Groups[6], cueTime.Groups[7], cueTime.Groups[8]);

            // Body lines. A WebVTT body line is also allowed to carry an inline timestamp tag
            // (e.g. "<00:00:01.500>Word by word"). The Tag regex strips the tag and the surrounding
            // whitespace is collapsed by the .Trim() below.
            var lineBuf = new List<TimedTextLine>();
            for (int i = timingLine + 1; i < lines.Length; i++)
            {
                string body = Tag.Replace(lines[i], "").Trim();
                if (body.Length == 0) continue;
                lineBuf.Add(new TimedTextLine(
                    Text: body,
                    VAlign: VAlign.Bottom,
                    VPositionPct: 8.0,
                    HAlign: HAlign.Center,
                    HPositionPct: 0.0,
                    Direction: TextDirection.Ltr));
            }

            outIndex++;
            events.Add(new TimedTextEvent(
                SpotNumber: outIndex,
                TimeIn: start,
                TimeOut: stop,
                FadeIn: TimeSpan.Zero,
                FadeOut: TimeSpan.Zero,
                Lines: lineBuf.ToImmutableArray(),
                Style: TimedTextStyle.Default,
                ImageRef: null));
        }

        return SrtSubtitleLoader.BuildTrack(events, warnings, TimedTextSource.Vtt, locator);
    }

    /// <summary>Builds a <see cref="TimeSpan"/> from a WebVTT timestamp; the hours component is optional (often empty for short-form cues).</summary>
    private static TimeSpan TsVtt(Group h, Group m, Group s, Group ms)
    {
        // Example: "01:02.5" gives 0 h 1 min 2 s 500 ms after the right-padding below.
        int hh = h.Success && h.Value.Length > 0 ? int.Parse(h.Value, CultureInfo.InvariantCulture) : 0;
        int mm = int.Parse(m.Value, CultureInfo.InvariantCulture);
        int ss = int.Parse(s.Value, CultureInfo.InvariantCulture);
        // Padded to three digits so one or two fraction digits scale to milliseconds.
        int fr = int.Parse(ms.Value.PadRight(3, '0').Substring(0, 3), CultureInfo.InvariantCulture);
        return new TimeSpan(0, hh, mm, ss, fr);
    }
}

/// <summary>
/// One caption cue as burnable primitives: a frame range plus the cue's caption body text.
/// </summary>
/// <param name="StartFrame">Start frame of the cue.</param>
/// <param name="EndFrame">End frame of the cue.</param>
/// <param name="Text">The cue's caption body text. Newlines delimit multiple caption lines.</param>
/// <param name="IsImage">Whether the cue body originates from an image rather than text.</param>
public readonly record struct CueSpan(long StartFrame, long EndFrame, string Text, bool IsImage);
