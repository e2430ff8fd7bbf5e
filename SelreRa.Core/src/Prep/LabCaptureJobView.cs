namespace SelreRa.Core.Prep;

/// <summary>Read-only snapshot of one extraction job for the Prep lab list.</summary>
public sealed record LabCaptureJobView(
    string Video,
    string ClassName,
    string State,          // pending | running | done | canceled | failed
    long Expected,         // expected frames for this job (0 = unknown when not done)
    long Written,          // frames written so far (== Expected when done)
    int Percent,           // 0..100 frame progress
    bool Short = false,    // terminal done but FramesWritten < Expected → user-visible "Einbruch"
    string? Problem = null // refusal/cancel/fail reason text, null otherwise
);
