using SelreRa.Core.Decode;
using SelreRa.Core.Reports;

namespace SelreRa.Core.QC;

/// <summary>
/// #1 embedded caption/subtitle presence detector.
///
/// Works over the discrete subtitle streams of a probe result (<see cref="MediaProbeResult.SubtitleStreams"/>):
/// for each stream it reports presence, codec family and language, and flags a stream with no language tag.
///
///  - Text-based codecs SubRip/SRT, mov_text, WebVTT, ASS/SSA, TTML/IMSC, EBU STL (+ minor families the
///    classifier also names: MicroDVD, RealText, SAMI, SubViewer) are timed-text and content-QC-able.
///  - Bitmap-based codecs (dvb_subtitle, hdmv_pgs_subtitle, dvd_subtitle, xsub) are flagged as PRESENT
///    but NOT text-QC-able. The presence finding lets a delivery gate demand "captions exist" without
///    pretending it can lint their wording.
///
/// The missing-captions finding itself, when nothing at all is embedded, is produced by
/// <see cref="AbsentEvent(long, double, string, string)"/>.
/// </summary>
public static class CaptionProbeAnalyzer
{
    /// <summary>Pure presence detector over an already-decoded probe result. Empty when disabled/unprobed.</summary>
    public static IReadOnlyList<QcEvent> Run(AnalysisOptions options, MediaProbeResult probe,
        long durationMs, double fps, string? startTimecode, string? endTimecode)
    {
        // Every finding here spans the whole program, not the subtitle stream's own timing.
        var events = new List<QcEvent>();
        if (!options.CaptionEnabled) return events;            // hard master-switch gate

        // A probe carrying an error yields no events, not an absent finding; the caller decides
        // about absence.
        if (probe is null || !string.IsNullOrEmpty(probe.Error)) return events;   // unprobed
        // Span is at least 1 ms and 1 frame, so a zero or unknown duration still gives a non-empty
        // event.
        long firstMs = 0, lastMs = Math.Max(1L, durationMs);
        // The fps floor of 0.001 avoids a zero or negative rate. At 29.97 fps, 60000 ms gives
        // frame 1798.
        int firstFrame = 0, lastFrame = Math.Max(1, (int)Math.Round(durationMs / 1000.0 * Math.Max(0.001, fps)));

        var subs = probe.SubtitleStreams;
        // Returns no events when there are no streams; the caller must add AbsentEvent itself.
        if (subs is null || subs.Count == 0) return events;

        foreach (var s in subs)
        {
            var (label, isText) = Classify(s.Codec);
            // Whitespace-only tags are treated as undeclared, and the tag is otherwise kept as
            // given, not normalized.
            string lang = string.IsNullOrWhiteSpace(s.Language) ? "" : s.Language!;
            string flags = (s.Forced ? ", forced" : "") + (s.HearingImpaired ? ", hearing-impaired/SDH" : "");
            string kind = isText ? "text-based (content-QC-able)" : "bitmap-based (presence only; not text-QC-able)";

            events.Add(Make("caption.stream_detected", "caption_stream_detected",
                $"Caption/subtitle stream #{s.Index}: {label}, language {(lang.Length > 0 ? lang : "UNDECLARED")}{flags}. {kind}.",
                firstMs, lastMs, firstFrame, lastFrame, startTimecode, endTimecode));

            // Undeclared language is a delivery-spec failure (languages/accessibility must be tagged),
            // so surface it as its own event a compliance profile can gate on.
            if (lang.Length == 0)
            {
                // This is emitted in addition to the detected event, so an untagged stream
                // produces two events.
                events.Add(Make("caption.no_language", "caption_no_language",
                    $"Caption/subtitle stream #{s.Index} ({label}) has no language tag. Delivery specs require a declared language per caption track for routing + accessibility.",
                    firstMs, lastMs, firstFrame, lastFrame, startTimecode, endTimecode));
            }
        }

        return events;
    }

    /// <summary>
    /// Classify an ffprobe subtitle codec name into a human label + whether it is text-based (QC-able)
    /// or bitmap-based (presence-only). An unrecognized codec keeps its own name (or "unknown" when
    /// empty) and counts as text, so a brand-new text format isn't silently mislabelled as bitmap.
    /// </summary>
    public static (string label, bool isText) Classify(string? codec)
    {
        // Matching is case- and whitespace-insensitive.
        string c = (codec ?? "").Trim().ToLowerInvariant();
        switch (c)
        {
            case "subrip": case "srt":        return ("SubRip (SRT)", true);
            case "mov_text":                  return ("3GPP Timed Text (mov_text)", true);
            case "webvtt": case "vtt":        return ("WebVTT", true);
            case "ass": case "ssa":           return ("ASS/SSA", true);
            case "ttml": case "dfxp":         return ("TTML / IMSC", true);
            case "stl":                       return ("EBU STL", true);
            // 608/708 here arrive as discrete subtitle streams and are classed as text.
            case "cea608": case "eia_608":    return ("CEA-608", true);
            case "cea708": case "eia_708":    return ("CEA-708", true);
            case "arib_caption":              return ("ARIB", true);
            // Minor text-subtitle codec families, named as text.
            case "microdvd": case "realtext": case "sami": case "subviewer":
                // The label is the lowercased codec name itself.
                return (c, true);
            // Bitmap subtitle families: present in the file but NOT text-QC-able without OCR.
            case "dvbsub": case "dvb_subtitle":   return ("DVB subtitle (bitmap)", false);
            case "pgssub": case "hdmv_pgs_subtitle": return ("PGS (bitmap)", false);
            case "dvdsub": case "dvd_subtitle":   return ("VobSub (bitmap)", false);
            case "xsub":                      return ("XSUB (bitmap)", false);
            // An unknown codec defaults to text; see summary.
            default:                          return (c.Length == 0 ? "unknown" : c, true);
        }
    }

    /// <summary>
    /// The "no captions anywhere" finding, spanning the whole program. A delivery profile that
    /// REQUIRES captions can hard-fail on it.
    /// </summary>
    public static QcEvent AbsentEvent(long durationMs, double fps, string? startTimecode, string? endTimecode)
    {
        // Uses the same 1 ms / 1 frame floors as Run, so both produce whole-program spans the same
        // way.
        long lastMs = Math.Max(1L, durationMs);
        int lastFrame = Math.Max(1, (int)Math.Round(durationMs / 1000.0 * Math.Max(0.001, fps)));
        return Make("caption.absent", "caption_absent",
            "No captions found: no subtitle streams, no sidecar (.srt/.vtt/.ttml) next to the source, and no embedded CEA-608/708 in the video. If the delivery spec requires captions this is a hard fail; otherwise informational.",
            0, lastMs, 0, lastFrame, startTimecode, endTimecode);
    }

    private static QcEvent Make(string checkId, string className, string description,
        long startMs, long endMs, int startFrame, int endFrame,
        string? startTimecode, string? endTimecode)
    {
        // Timecodes are passed through unchanged and may be null; frames and ms come precomputed
        // from the caller.
        return new QcEvent
        {
            CheckId = checkId,
            CheckName = QcSeverityMap.LabelForClass(className),
            ClassName = className,
            Severity = QcSeverityMap.ForClass(className),
            StartMs = startMs, EndMs = endMs,
            StartFrame = startFrame, EndFrame = endFrame,
            StartTimecode = startTimecode, EndTimecode = endTimecode,
            PeakConfidence = 1f, AvgConfidence = 1f,
            Description = description,
            ThumbnailBase64 = "",
            PrecededByEdit = false,
        };
    }
}
