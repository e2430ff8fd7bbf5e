using System.Collections.Immutable;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SelreRa.Core.TimedText;

/// <summary>
/// Parses a SubRip (<c>.srt</c>) subtitle document into a <see cref="TimedTextTrack"/>. SRT is the
/// most common consumer-world subtitle carrier — YouTube, TED, Netflix (most locales), Vimeo,
/// film-festival export pipelines all ship SRT alongside (or instead of) sidecar TTML. The parser
/// is intentionally tolerant: CRLF/CR line endings, and inline HTML-style tags (<c>&lt;i&gt;</c>,
/// <c>&lt;font&gt;</c>, …) which SRT consumers sometimes embed are stripped rather than rendered as
/// literal markup in the burn. Cue ordering and within-block line separability are preserved.
/// </summary>
/// <remarks>
/// <para>
/// SRT has no native styling and no standardised positioning vocabulary. We emit every cue with
/// <see cref="TimedTextStyle.Default"/> and the default placement (<see cref="VAlign.Bottom"/> /
/// <see cref="HAlign.Center"/>).
/// </para>
/// <para>
/// Unlike TTML, SRT carries no frame rate — it's a pure wall-clock cue list.
/// <see cref="TimedTextTrack.FrameRate"/> is therefore a placeholder (<c>25.0</c>, a common SRT
/// default).
/// </para>
/// </remarks>
public sealed class SrtSubtitleLoader : ITimedTextLoader
{
    // SRT timing line, e.g. "00:00:01,000 --> 00:00:04,500"; anything after the end time
    // (such as " X1:0 X2:0 Y1:0 Y2:0" positioning) is ignored. Comma is the SRT-standard
    // ms separator; period is also seen in non-conforming tools so we accept either.
    // Hours are 1–2 digits.
    private static readonly Regex CueTime = new(
        @"(\d{1,2}):(\d{2}):(\d{2})[,.](\d{1,3})\s*-->\s*(\d{1,2}):(\d{2}):(\d{2})[,.](\d{1,3})",
        RegexOptions.Compiled);

    // Matches the inline HTML-style tags SRT consumers actually embed: <i> / <b> / <u> / <font …>
    // / <br> / <a href=…> / etc. Both opening and closing forms are stripped so the cue body
    // contains plain text.
    private static readonly Regex Tag = new(@"<[^>]+>", RegexOptions.Compiled);

    /// <inheritdoc />
    public TimedTextSource Source => TimedTextSource.Srt;

    /// <inheritdoc />
    public async Task<TimedTextTrack> LoadAsync(
        string resourcePath, TimedTextResourceLocator locator, CancellationToken ct = default)
    {
        string content = await File.ReadAllTextAsync(resourcePath, ct).ConfigureAwait(false);
        return ParseSrt(content, locator);
    }

    /// <summary>
    /// Parses SRT <paramref name="content"/> (already-read text — comma decimal ms + CRLF /
    /// LF variations). <paramref name="locator"/> supplies the resulting
    /// <see cref="TimedTextTrack.Kind"/>, reel number and language, since SRT carries no internal
    /// classification metadata. Pass null when the caller has no locator yet — the track then
    /// defaults to <see cref="TimedTextKind.Subtitle"/> with language <c>"??"</c>.
    /// </summary>
    public static TimedTextTrack ParseSrt(string content, TimedTextResourceLocator? locator = null)
    {
        var events = new List<TimedTextEvent>();
        var warnings = new List<string>();

        // Splitting the document on blank-line runs gives us one cue block per element. The
        // block-level split walks line-by-line: index line is layout convention only (the
        // SRT index is informational, never load-bearing), the timing line opens the cue,
        // and everything that follows is the cue's visual body until the next blank line.
        string normalised = content.Replace("\r\n", "\n").Replace("\r", "\n").Trim();
        // Splits on a blank line, including one holding only spaces or tabs, and folds runs of
        // blank lines into one separator.
        string[] blocks = Regex.Split(normalised, @"\n[ \t]*\n+");

        int outIndex = 0;
        foreach (string block in blocks)
        {
            if (string.IsNullOrWhiteSpace(block)) continue;

            string[] lines = block.Split('\n');
            int timingLine = -1;
            for (int i = 0; i < lines.Length; i++)
            {
                // The first line containing the arrow is taken as timing, so any index line and
                // stray lines above it are ignored.
                if (lines[i].Contains("-->"))
                {
                    timingLine = i;
                    break;
                }
            }

            if (timingLine < 0)
            {
                warnings.Add($"SRT block without a timing line skipped: '{Trunc(block)}'.");
                continue;
            }

            Match cueTime = CueTime.Match(lines[timingLine]);
            // A line with an arrow but no valid timestamps drops the whole block with a warning
            // rather than guessing times.
            if (!cueTime.Success)
            {
                warnings.Add($"Unparseable SRT timing line skipped: '{lines[timingLine].Trim()}'.");
                continue;
            }

            // Only the first two timestamps are read; trailing positioning text after the end time
            // is discarded.
            TimeSpan start = Ts(cueTime.Groups[1], cueTime.Groups[2], cueTime.Groups[3], cueTime.Groups[4]);
            TimeSpan stop  = Ts(cueTime.Groups[5], cueTime.Groups[6], cueTime.Groups[7], cueTime.Groups[8]);

            // Body lines: every line after the timing line. SRT bodies are typically 1–2 lines, but
            // multi-line bodies are legal; inline HTML tags are stripped per-line.
            var lineBuf = new List<TimedTextLine>();
            for (int i = timingLine + 1; i < lines.Length; i++)
            {
                string body = Tag.Replace(lines[i], "").Trim();
                // Lines that are empty after tag stripping are dropped, so a cue can end up with
                // no lines yet still be emitted.
                if (body.Length == 0) continue;
                lineBuf.Add(new TimedTextLine(
                    Text: body,
                    VAlign: VAlign.Bottom,
                    VPositionPct: 8.0,
                    HAlign: HAlign.Center,
                    HPositionPct: 0.0,
                    Direction: TextDirection.Ltr));
            }

            // Output indices count only accepted cues, starting at 1, so they stay contiguous even
            // when blocks are skipped.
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

        return BuildTrack(events, warnings, TimedTextSource.Srt, locator);
    }

    /// <summary>
    /// Wraps the loader's neutral <see cref="TimedTextEvent"/> stream into a complete
    /// <see cref="TimedTextTrack"/>, filling in the fields SRT doesn't carry — a fresh
    /// <see cref="TimedTextTrack.Id"/>, the locator's classification
    /// (<see cref="TimedTextTrack.Kind"/> / <see cref="TimedTextTrack.ReelNumber"/> /
    /// <see cref="TimedTextTrack.Language"/>), the frame-rate placeholder, and
    /// empty asset-byte maps (SRT has no fonts / images). Shared with the WebVTT and TTML loaders
    /// because the event-stream output shape is identical.
    /// </summary>
    internal static TimedTextTrack BuildTrack(
        List<TimedTextEvent> events, List<string> warnings,
        TimedTextSource source, TimedTextResourceLocator? locator) => new(
        Id: Guid.NewGuid(),
        Language: locator?.Language ?? "??",
        Kind: locator?.Kind ?? TimedTextKind.Subtitle,
        Source: source,
        ReelNumber: locator?.ReelNumber,
        EditRate: "",
        TimeCodeRateFps: 25.0,
        StartTime: TimeSpan.Zero,
        FontFiles: ImmutableDictionary<string, byte[]>.Empty,
        ImageResources: ImmutableDictionary<string, byte[]>.Empty,
        Events: events.ToImmutableArray(),
        Warnings: warnings.ToImmutableArray());

    /// <summary>Builds a <see cref="TimeSpan"/> from three integer sub-components + ms digits.</summary>
    internal static TimeSpan Ts(Group h, Group m, Group s, Group ms)
    {
        // The regex guarantees digits, so these parses cannot fail; minutes and seconds above 59
        // are passed through to TimeSpan.
        int hh = int.Parse(h.Value, CultureInfo.InvariantCulture);
        int mm = int.Parse(m.Value, CultureInfo.InvariantCulture);
        int ss = int.Parse(s.Value, CultureInfo.InvariantCulture);
        // Right-pad to three digits so "5" means 500 ms not 5 ms. Most SRT emitters use 3.
        int fr = int.Parse(ms.Value.PadRight(3, '0').Substring(0, 3), CultureInfo.InvariantCulture);
        // Example: groups "01","02","03","5" give 1 h 2 min 3 s 500 ms.
        return new TimeSpan(0, hh, mm, ss, fr);
    }

    /// <summary>
    /// Keeps warning text short: block text is cut to 40 characters and line breaks become spaces.
    /// </summary>
    private static string Trunc(string s) =>
        s.Length > 40 ? s.Substring(0, 40).Replace("\n", " ") + "..." : s.Replace("\n", " ");
}
