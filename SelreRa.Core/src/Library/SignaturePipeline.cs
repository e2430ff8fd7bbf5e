/*
 * Probes a video, picks sample times from a sampling plan, and grabs a small gray frame at each
 * time to build a perceptual signature. Each frame is hashed and measured. A slot is retried at
 * later seek offsets when the grab fails or the frame is degenerate. The run ends as Unsupported,
 * DecodeErrors, NoVisual or Ok, and keeps every error it met.
 */
using SelreRa.Core.Decut;

namespace SelreRa.Core.Library;

/// <summary>One sampled frame of a video's perceptual signature.</summary>
public sealed record SignatureSample(
    int Slot,
    SlotKind Kind,
    long NominalUs,
    /// <summary>Seek time that was used for the grab (nominal plus any re-seek offset), µs.</summary>
    long ActualUs,
    ulong DHash,
    FrameStats Stats,
    string DecodePath = "sw");

public sealed record SignatureProbe(
    double DurationSeconds, double Fps, int Width, int Height, string? Codec,
    double BitrateKbps, string? PixFmt, string? ColorSpace, string? ColorRange,
    int AudioChannels, int AudioRate, bool HasVideo,
    string? Profile = null, string? ColorPrimaries = null, string? ColorTransfer = null,
    string? AudioCodec = null, string? StartTimecode = null);

public sealed record SignResult(
    SignOutcome Outcome, SignatureProbe Probe,
    IReadOnlyList<SignatureSample> Samples,
    IReadOnlyList<string> SlotErrors);

public static class SignaturePipeline
{
    /// <summary>Re-seek offsets, seconds past nominal.</summary>
    public static readonly double[] SlideOffsets = [0.5, 2.0, 5.0];

    public static async Task<SignResult> SignAsync(
        string path, IMediaProbe probe, IFrameGrabber grabber,
        Func<double, IReadOnlyList<SignatureSlot>>? plan = null, CancellationToken ct = default)
    {
        var p = await probe.ProbeAsync(path, ct).ConfigureAwait(false);

        if (!p.HasVideo || p.DurationSeconds <= 0)
            return new SignResult(SignOutcome.Unsupported, p, [], ["no video stream"]);

        // The plan is given the duration in seconds, while slot times are in microseconds.
        var slots = (plan ?? SamplingPlan.Tier1)(p.DurationSeconds);
        var samples = new List<SignatureSample>();
        var errors = new List<string>();

        foreach (var slot in slots)
        {
            ct.ThrowIfCancellationRequested();
            SignatureSample? best = null;
            // Attempt 0 seeks to the nominal time, and attempts 1 to 3 add each slide offset. For
            // example, nominal 10 s tries 10, 10.5, 12 and 15 s.
            for (int attempt = 0; attempt <= SlideOffsets.Length; attempt++)
            {
                double t = slot.NominalUs / 1e6 + (attempt == 0 ? 0 : SlideOffsets[attempt - 1]);
                // Only re-seeks are skipped when they fall within 0.1 s of the end; the nominal
                // grab is always tried.
                if (attempt > 0 && t >= p.DurationSeconds - 0.1) break;
                byte[]? gray; ulong h; FrameStats s;
                // A failed grab is treated as a failed seek; the next offset is tried.
                try { gray = await grabber.Grab9x8Async(path, t, p.PixFmt, ct).ConfigureAwait(false); }
                catch (InvalidOperationException ex)
                {
                    errors.Add($"slot {slot.Slot} at {t:0.###}s: {ex.Message}");
                    gray = null;
                }
                // 72 bytes is the full 9x8 grid; a shorter buffer is treated like no frame.
                if (gray is null || gray.Length < 72)
                {
                    // The no-frame message is logged only for the nominal attempt, so retries do
                    // not add duplicate misses.
                    if (attempt == 0) errors.Add($"slot {slot.Slot}: no frame at {t:0.###}s");
                    continue;
                }
                h = FrameHasher.DHash(gray);
                s = FrameStats.Of(gray, h);
                // Each good grab replaces the last one, so a slot keeps its first non-degenerate
                // frame or else its last degenerate one.
                best = new SignatureSample(slot.Slot, slot.Kind, slot.NominalUs,
                                           (long)Math.Round(t * 1e6), h, s);
                if (s.Degenerate == 0) break; // good enough
            }
            if (best is not null) samples.Add(best);
        }

        // This is checked first, so a video with no frames at all reports DecodeErrors, not
        // NoVisual.
        if (samples.Count == 0)
            return new SignResult(SignOutcome.DecodeErrors, p, samples, errors);
        if (samples.All(s => s.Stats.Degenerate != 0))
            return new SignResult(SignOutcome.NoVisual, p, samples, errors);

        return new SignResult(SignOutcome.Ok, p, samples, errors);
    }
}
