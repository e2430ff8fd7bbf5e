namespace SelreRa.Core.QC;

/// <summary>
/// Tunable thresholds for #2 caption legibility/compliance QC:
///   - reading rate at most 20 chars/sec,
///   - display duration between 833 ms and 7 sec,
///   - at least 2 video frames between consecutive captions.
/// </summary>
public sealed record CaptionQcThresholds(
    double MaxCharsPerSecond = 20.0,
    int MinDurationMs = 833,
    int MaxDurationMs = 7000,       // ~7 sec
    int MinGapFrames = 2)
{
    /// <summary>
    /// Each access returns a fresh instance built with the parameter defaults.
    /// </summary>
    public static CaptionQcThresholds Default => new();
}

/// <summary>
/// Tunable thresholds for #6 caption-to-dialogue accuracy (<see cref="CaptionAccuracyAnalyzer"/>),
/// compared against an ASR transcript.
/// </summary>
public sealed record CaptionAccuracyThresholds(
    double SyncToleranceMs = 1000.0, // |caption start - matched speech start| beyond this = sync drift
    double MinTokenOverlap = 0.5,    // fraction of a speech segment's tokens a caption must contain to
                                     // count as "matched"; below this on an otherwise-present pairing =
                                     // caption.accuracy_low (wording diverges from audio)
    double MinMissingSpeechMs = 1500.0, // a speech segment shorter than this with no covering caption is
                                     // NOT reported as caption.missing_speech (a short utterance with no
                                     // caption over it is likely a music-bed/SFX ASR artifact)
    int MinSegmentTokens = 3,        // a speech segment with fewer tokens than this is not reportable and
                                     // is skipped for the missing-caption check too
    double SearchWindowMs = 10000.0) // how far off a caption's own timing span a speech segment can be
                                     // and still be considered its match (slipped captions); the scan
                                     // expects speech segments to be start-sorted
{
    /// <summary>
    /// Each access returns a fresh instance. The defaults pair 0.5 recall with 1000 ms drift: a
    /// 4-token segment needs 2 words in the caption to match.
    /// </summary>
    public static CaptionAccuracyThresholds Default => new();
}
