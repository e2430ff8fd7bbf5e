/*
 * Turns per-window spoken-language detections into QC events. Confident windows are merged into
 * same-language spans, short spans are dropped, and neighbours are re-merged. It then emits one
 * event per span plus one zero-length change event at each boundary between spans, all sorted by
 * start time. Frames and timecodes use the given fps, falling back to 25 when fps is not positive.
 */
using SelreRa.Core.Reports;
using SelreRa.Core.Timecode;

namespace SelreRa.Core.QC;

/// <summary>
/// Per-clip spoken-language QC: turns per-window ASR language detections into
/// merged language spans + a language-change event per transition. Spoken
/// language in the wrong place / an unexpected switch (e.g. French in the middle
/// of an English cut) is the signature of a multilingual program that's intended
/// vs a wrong/spliced audio stream.
/// </summary>
public static class AudioLanguageAnalyzer
{
    public static List<QcEvent> Analyze(
        IReadOnlyList<LanguageWindow> windows, AudioLanguageThresholds thr, double fps)
    {
        var events = new List<QcEvent>();
        if (windows == null || windows.Count == 0) return events;
        double f = fps > 0 ? fps : 25;

        // Merge consecutive windows by language; low-confidence windows are skipped.
        var spans = new List<LangSpan>();
        foreach (var w in windows)
        {
            // Windows below MinProbability, or with a blank language, are treated as unknown;
            // codes are trimmed and lower-cased so "EN " and "en" compare equal.
            string lang = !string.IsNullOrWhiteSpace(w.Language) && w.Probability >= thr.MinProbability
                ? w.Language.Trim().ToLowerInvariant() : "";
            if (lang.Length == 0) continue; // unknown / low confidence - let neighbors dominate
            // A matching window extends the previous span to its own end, so gaps left by skipped
            // windows are absorbed: en 0–5000, low-confidence 5000–10000, en 10000–15000 becomes
            // en 0–15000.
            if (spans.Count > 0 && spans[^1].Lang == lang) spans[^1] = spans[^1] with { EndMs = w.EndMs };
            else spans.Add(new LangSpan(lang, w.StartMs, w.EndMs));
        }
        // Drop tiny flicker spans.
        if (thr.MinSpanMs > 0) spans = spans.Where(s => s.EndMs - s.StartMs >= thr.MinSpanMs).ToList();
        // Re-merge after dropping.
        var merged = new List<LangSpan>();
        // Dropping a short span can leave two same-language spans adjacent, e.g. en, 1 s of fr,
        // en; joining them prevents spurious en→fr→en change events.
        foreach (var s in spans)
        {
            if (merged.Count > 0 && merged[^1].Lang == s.Lang) merged[^1] = merged[^1] with { EndMs = s.EndMs };
            else merged.Add(s);
        }
        spans = merged;

        foreach (var s in spans)
            events.Add(Make("audio.language", "audio_language", s.StartMs, s.EndMs, f,
                $"Spoken language: {LanguageName(s.Lang)} ({s.Lang}) [{Tc(s.StartMs, f)} -> {Tc(s.EndMs, f)}]."));

        // Each change event sits at the later span's start with zero length.
        for (int i = 1; i < spans.Count; i++)
        {
            long at = spans[i].StartMs;
            events.Add(Make("audio.language_change", "audio_language_change", at, at, f,
                $"Spoken-language change: {LanguageName(spans[i - 1].Lang)} ({spans[i - 1].Lang}) -> "
                + $"{LanguageName(spans[i].Lang)} ({spans[i].Lang}) at {Tc(at, f)}. "
                + "Verify intended (multilingual program) vs wrong/spliced audio."));
        }

        // Span and change events are appended in separate passes, so this interleaves them by
        // start time.
        events.Sort((a, b) => a.StartMs.CompareTo(b.StartMs));
        return events;
    }

    private static string Tc(long ms, double fps) => SmpteTimecode.FromSeconds(ms / 1000.0, fps);

    /// <summary>
    /// Unlisted codes are shown upper-cased; the empty-code branch cannot occur for spans, which
    /// never hold an empty language.
    /// </summary>
    private static string LanguageName(string code) => code switch
    {
        "en" => "English", "es" => "Spanish", "fr" => "French", "de" => "German",
        "it" => "Italian", "pt" => "Portuguese", "nl" => "Dutch", "sv" => "Swedish",
        "no" => "Norwegian", "da" => "Danish", "fi" => "Finnish", "pl" => "Polish",
        "ru" => "Russian", "uk" => "Ukrainian", "tr" => "Turkish", "ar" => "Arabic",
        "he" => "Hebrew", "hi" => "Hindi", "ja" => "Japanese", "ko" => "Korean",
        "zh" => "Chinese", "th" => "Thai", "vi" => "Vietnamese", "id" => "Indonesian",
        "el" => "Greek", "cs" => "Czech", "hu" => "Hungarian", "ro" => "Romanian",
        _ => string.IsNullOrEmpty(code) ? "Unknown" : code.ToUpperInvariant()
    };

    /// <summary>
    /// Frames are rounded from milliseconds, e.g. 1500 ms at 25 fps is 37.5, which rounds to 38.
    /// Confidence is fixed at 1.
    /// </summary>
    private static QcEvent Make(string checkId, string className, long startMs, long endMs, double fps, string desc) => new()
    {
        CheckId = checkId, CheckName = QcSeverityMap.LabelForClass(className), ClassName = className,
        Severity = QcSeverityMap.ForClass(className),
        StartMs = startMs, EndMs = endMs, StartFrame = (int)Math.Round(startMs / 1000.0 * fps),
        EndFrame = (int)Math.Round(endMs / 1000.0 * fps), StartTimecode = Tc(startMs, fps), EndTimecode = Tc(endMs, fps),
        PeakConfidence = 1f, AvgConfidence = 1f, Description = desc, ThumbnailBase64 = "", PrecededByEdit = false
    };

    private readonly record struct LangSpan(string Lang, long StartMs, long EndMs);
}
