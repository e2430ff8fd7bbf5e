using System.Collections.Immutable;
using System.Text.RegularExpressions;
using SelreRa.Core.Reports;
using SelreRa.Core.TimedText;

namespace SelreRa.Core.QC;

/// <summary>
/// #6 caption-to-dialogue accuracy: compares an existing caption track's *content* and *timing* against
/// an ASR transcript of the dialogue.
///
/// The transcript is ASR, not ground truth: it has its own word errors and misses overlapping speech,
/// so every finding here is a *review* flag.
///
/// This detects caption-vs-dialogue *correspondence* problems: sync drift (caption out of step with the
/// speech), missing speech (dialogue with no caption over it), wording divergence and a declared
/// caption language that differs from the recognized audio language.
/// </summary>
public static class CaptionAccuracyAnalyzer
{
    /// <summary>
    /// Returns review findings only. The speech summary always comes first, then at most one
    /// language mismatch, then missing-speech events in segment order, then per-caption findings in
    /// TimeIn order.
    /// </summary>
    public static IReadOnlyList<QcEvent> Analyze(TimedTextTrack track, SpeechTranscript transcript,
        double fps, CaptionAccuracyThresholds? thresholds = null)
    {
        // Thresholds are read through t from here on, so a null argument means the record
        // defaults.
        var t = thresholds ?? CaptionAccuracyThresholds.Default;
        var events = new List<QcEvent>();
        if (track is null || transcript is null)
            return events;
        // A zero, negative or NaN rate falls back to the track's own rate, then to 25 fps, so
        // frame and timecode fields are never computed from a bad rate.
        if (!(fps > 0)) fps = track.TimeCodeRateFps > 0 ? track.TimeCodeRateFps : 25.0;

        ImmutableArray<SpeechSegment> segs = transcript.Segments;
        // Cues are sorted by TimeIn, but segments are used in transcript order; the bounded scan
        // below assumes the transcript is already start-sorted.
        var cues = track.Events.OrderBy(e => e.TimeIn).ToList();
        // Precompute token lists once (the O(n*m) matching below re-read strings otherwise).
        var segTok = segs.Select(s => Tokens(s.Text)).ToArray();
        // A cue's lines are joined with spaces so words split across lines still tokenize as
        // separate words.
        var cueTok = cues.Select(c => Tokens(string.Join(" ", c.Lines.Select(l => l.Text)))).ToList();

        // Overall speech-summary advisory: how much speech there is and over what span. Gives the QC
        // report a headline AI result even when every individual pairing is clean.
        events.Add(Make("caption.speech_summary", "caption_speech_summary",
            $"ASR advisory pass: {segs.Length} speech segment(s) recognized"
            + (string.IsNullOrEmpty(transcript.Language) ? "" : $", detected language '{transcript.Language}'")
            + ". Findings below are ADVISORY (review) -- ASR is not ground truth.",
            TimeSpan.Zero, segs.Length > 0 ? segs[^1].End : TimeSpan.Zero, fps));

        // Language mismatch: the recognized audio language vs the tag the caption track declares it to
        // be in. Both sides are reduced to their primary subtag; only two-letter codes are compared, so
        // a three-letter tag such as "eng" is skipped rather than flagged against "en".
        string trkLang = Lang2(track.Language), txLang = Lang2(transcript.Language);
        // This is the caption track's tag, despite the tx prefix; the unknown check applies only
        // to the declared side.
        string txRaw = (track.Language ?? "").Trim().ToLowerInvariant();
        // A tag such as "en-??" is not caught here, since it is compared raw before the subtag
        // split.
        bool txUnknown = txRaw is "" or "??" or "und" or "zxx" or "mul";
        // Only verify against a declared language we can actually read. An empty, undetermined,
        // no-linguistic-content or multilingual tag is no single declaration, so it is never a mismatch.
        if (!txUnknown && trkLang.Length == 2 && txLang.Length == 2 && trkLang != txLang)
        {
            events.Add(Make("caption.language_mismatch", "caption_language_mismatch",
                $"Declared caption language '{track.Language}' but the audio was recognized as '{transcript.Language}'. Review: wrong-language caption track or mis-detected audio.",
                TimeSpan.Zero, TimeSpan.Zero, fps));
        }

        // Missing-speech pass: each segment long enough and wordy enough, with no cue overlapping
        // it at all, gets one event.
        for (int i = 0; i < segs.Length; i++)
        {
            if (segTok[i].Count < t.MinSegmentTokens) continue;
            // With the default 1500 ms, a 1.2 s three-word utterance is never reported even if
            // uncaptioned.
            if ((segs[i].End - segs[i].Start).TotalMilliseconds < t.MinMissingSpeechMs) continue;
            // Any partial overlap counts as covered, so a cue touching one millisecond of the
            // segment suppresses the finding.
            bool covered = cues.Any(c => Overlaps(c.TimeIn, c.TimeOut, segs[i].Start, segs[i].End));
            if (!covered)
            {
                events.Add(Make("caption.missing_speech", "caption_missing_speech",
                    $"Recognized speech at {Fmt(segs[i].Start)}-{Fmt(segs[i].End)} (\"{Snippet(segs[i].Text)}\") has no caption over it. Review for a missing caption.",
                    segs[i].Start, segs[i].End, fps));
            }
        }

        // For each caption, find the speech segment that best explains it (by token recall of the caption).
        // Bounded scan: only speech segments whose span is near the cue's own window are candidates
        // (both bounds), since `segs` is start-sorted and segments are short relative to a program.
        double window = t.SearchWindowMs;
        // Per-caption pass: each cue yields at most one finding, either sync drift or low
        // accuracy, never both.
        for (int j = 0; j < cues.Count; j++)
        {
            var c = cues[j];
            var cTok = cueTok[j];
            // A cue with no word tokens, such as punctuation or symbols only, is never checked.
            if (cTok.Count == 0) continue;

            double bestScore = 0;
            int bestSeg = -1;
            // Ties keep the earliest segment, because only a strictly higher score replaces the
            // best.
            for (int i = 0; i < segs.Length; i++)
            {
                // A segment that ended well before the cue began, or that began well after it ended,
                // can't be the speech this caption covers.
                if (segs[i].End < c.TimeIn - TimeSpan.FromMilliseconds(window)) continue;
                // The break relies on start-sorted segments; with unsorted input, later candidates
                // would be skipped.
                if (segs[i].Start > c.TimeOut + TimeSpan.FromMilliseconds(window)) break;
                // Recall is over the segment's tokens: a caption holding 3 of a 6-token segment's
                // words scores 0.5.
                double score = TokenRecall(segTok[i], cTok);
                if (score > bestScore) { bestScore = score; bestSeg = i; }
            }

            // A cue whose best match reaches the overlap threshold is treated as correctly worded,
            // even if its timing drifts.
            if (bestSeg >= 0 && bestScore >= t.MinTokenOverlap)
            {
                // Only start times are compared; a caption ending late but starting on time is not
                // drift. With speech at 12.0 s and the cue at 13.4 s, drift is 1400 ms, above the
                // 1000 ms default.
                double drift = Math.Abs((segs[bestSeg].Start - c.TimeIn).TotalMilliseconds);
                if (drift > t.SyncToleranceMs)
                {
                    events.Add(Make("caption.sync_drift", "caption_sync_drift",
                        $"Caption #{c.SpotNumber} (\"{Snippet(string.Join(' ', c.Lines.Select(l => l.Text)))}\") matches recognized speech but starts ~{drift:0} ms from it (speech at {Fmt(segs[bestSeg].Start)}). Review caption timing.",
                        c.TimeIn, c.TimeOut, fps));
                }
                // Skips the wording check for matched cues.
                continue;
            }

            // No good whole-segment match. If the cue sits over speech we transcribed, its words and that
            // speech disagree (this also covers the aligned-timing case where no single segment matched
            // because the speech crosses the cue boundary).
            bool overSpeech = false;
            // The trailing underscore keeps this distinct from the window millisecond value above.
            // It pools tokens of every overlapping segment, so duplicate words across segments are
            // each counted.
            var window_ = new List<string>();
            for (int i = 0; i < segs.Length; i++)
            {
                if (Overlaps(c.TimeIn, c.TimeOut, segs[i].Start, segs[i].End))
                {
                    overSpeech = true;
                    window_.AddRange(segTok[i]);
                }
            }
            // A cue over only very little recognized speech is not judged, to avoid flagging on
            // sparse ASR output.
            if (overSpeech && window_.Count >= t.MinSegmentTokens)
            {
                // Recall is measured over the caption's tokens, so a short caption under a long
                // speech stretch is judged on its own words.
                double cov = TokenRecall(cTok, window_);
                if (cov < t.MinTokenOverlap)
                {
                    events.Add(Make("caption.accuracy_low", "caption_accuracy_low",
                        $"Caption #{c.SpotNumber} text diverges from the recognized speech in its window ({cov * 100:0}% token overlap). Review caption wording vs audio.",
                        c.TimeIn, c.TimeOut, fps));
                }
            }
        }

        return events;
    }

    // --- helpers ---

    private static readonly Regex NonWord = new(@"[^\p{L}\p{Nd}\s]", RegexOptions.Compiled);
    /// <summary>
    /// Collapses the runs of spaces left by punctuation removal, so Split produces no empty tokens.
    /// </summary>
    private static readonly Regex Ws = new(@"\s+", RegexOptions.Compiled);

    /// <summary>
    /// Lowercased word tokens with punctuation replaced by spaces, so "don't" becomes "don" and
    /// "t". Returns an empty list, never null.
    /// </summary>
    private static List<string> Tokens(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return new List<string>();
        // Digits are kept (\p{Nd}), so a number is compared as a token like any other word.
        string lower = NonWord.Replace(s.ToLowerInvariant(), " ");   // drop punctuation/casing
        lower = Ws.Replace(lower, " ").Trim();
        return lower.Length == 0 ? new List<string>() : lower.Split(' ').ToList();
    }

    /// <summary>Fraction of the reference tokens found (in order-free bag) in the candidate.</summary>
    private static double TokenRecall(IReadOnlyCollection<string> reference, IReadOnlyCollection<string> candidate)
    {
        // An empty reference scores 0, not 1, so an empty segment can never be a best match.
        if (reference.Count == 0) return 0;
        var cand = new HashSet<string>(candidate);
        // Bag semantics: a repeated reference word counts once for each occurrence if present at
        // all. For example, "no no no" against "no" scores 1.0.
        int hit = reference.Count(cand.Contains);
        return hit / (double)reference.Count;
    }

    /// <summary>
    /// Half-open intervals: spans that only touch end-to-start do not overlap.
    /// </summary>
    private static bool Overlaps(TimeSpan aStart, TimeSpan aEnd, TimeSpan bStart, TimeSpan bEnd)
        => aStart < bEnd && bStart < aEnd;

    private static string Lang2(string? l)
    {
        if (string.IsNullOrWhiteSpace(l)) return "";
        // Only the primary subtag is kept: "EN-gb" gives "en". The caller then requires two
        // letters, so "eng" is never compared.
        string first = l.Trim().ToLowerInvariant().Split('-')[0];
        return first;
    }

    private static string Snippet(string? s)
    {
        s = (s ?? "").Replace("\n", " ").Trim();
        // Cut at 48 chars, which may split a surrogate pair or mid-word.
        return s.Length <= 48 ? s : s[..48] + "...";
    }

    /// <summary>
    /// Hours are taken from TotalHours so a span past 24 h still prints as 25:.. and does not wrap.
    /// </summary>
    private static string Fmt(TimeSpan ts) => $"{(int)ts.TotalHours:00}:{ts.Minutes:00}:{ts.Seconds:00}.{ts.Milliseconds:000}";

    private static QcEvent Make(string checkId, string className, string description, TimeSpan start, TimeSpan end, double fps)
    {
        var startMs = (long)Math.Round(start.TotalMilliseconds);
        var endMs = (long)Math.Round(end.TotalMilliseconds);
        // Clamping the end keeps events zero-length rather than inverted when rounding or inputs
        // reverse the span.
        if (endMs < startMs) endMs = startMs;
        return new QcEvent
        {
            CheckId = checkId,
            CheckName = QcSeverityMap.LabelForClass(className),
            ClassName = className,
            Severity = QcSeverityMap.ForClass(className),
            StartMs = startMs, EndMs = endMs,
            StartFrame = (int)Math.Round(startMs / 1000.0 * fps),
            EndFrame = (int)Math.Round(endMs / 1000.0 * fps),
            StartTimecode = SelreRa.Core.Timecode.SmpteTimecode.FromSeconds(startMs / 1000.0, fps),
            EndTimecode = SelreRa.Core.Timecode.SmpteTimecode.FromSeconds(endMs / 1000.0, fps),
            PeakConfidence = 1f, AvgConfidence = 1f,
            Description = description,
            ThumbnailBase64 = "",
            PrecededByEdit = false,
        };
    }
}
