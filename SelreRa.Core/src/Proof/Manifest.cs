using System.Text.Json;
using System.Text.Json.Serialization;
using SelreRa.Core.QC;

namespace SelreRa.Core.Proof;

/// <summary>
/// One recipe's regression spec. The runner injects the checker's MEASURED
/// numbers into this — the checker's truth is authored here, never by the
/// checker (independence > landing §12, §4).
/// </summary>
public sealed record ManifestEntry
{
    /// <summary>
    /// Defaults to empty rather than null, like the other string fields, so a missing JSON value
    /// reads as "".
    /// </summary>
    public string RecipeId { get; init; } = "";
    public string CheckId  { get; init; } = "";
    public long StartMs    { get; init; }
    public long EndMs      { get; init; }
    public string StartTimecode { get; init; } = "";
    public string EndTimecode   { get; init; } = "";

    /// <summary>
    /// Defaults to Info when an entry leaves it out, so a clip meant to be flagged must set a
    /// higher severity explicitly.
    /// </summary>
    public QcSeverity ExpectedSeverity { get; init; } = QcSeverity.Info;

    /// <summary>
    /// Exact numeric-string match against the verdict's measurements;
    /// subset (extra measured keys allowed); "" value = key must be present.
    /// </summary>
    public Dictionary<string, string> ExpectedMeasurements { get; init; } = new();

    /// <summary>
    /// Defaults to true, so an entry that leaves this out still expects the check to fire an event.
    /// </summary>
    public bool ExpectEvent { get; init; } = true;
    public string FfmpegCommand { get; init; } = "";
    public Dictionary<string, string> RecipeParams { get; init; } = new();

    // filled by the runner:
    public bool? Verified { get; init; }
    /// <summary>
    /// Left empty until the runner fills it; read it together with Verified, where null means the
    /// entry has not been run yet.
    /// </summary>
    public string VerifyDetail { get; init; } = "";
}

/// <summary>FFmpeg's expected cut (from scene/black's pkt_pos truths).</summary>
public sealed record ExpectedCut(int FrameIndex, long PosMs, string Timecode);

/// <summary>
/// The minimal probe shape the proof layer compares against (records vs the
/// synthetic truth — the C1 featurejson-seam lesson). Width/Height visible;
/// Fps dimensionless; codec empty = undecodable.
/// </summary>
public sealed record ProofProbeSummary(
    int Width, int Height, double Fps, int BitDepth,
    string Codec, string PixelFormat,
    string ColorRange, string ColorTransfer, string ColorPrimaries, string ColorMatrix,
    string ContainerFormat, bool IsHdr);
