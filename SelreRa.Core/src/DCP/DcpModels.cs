using System.Text.Json.Serialization;

namespace SelreRa.Core.DCP;

// ── Frame extraction ──────────────────────────────────────────────────────────

/// <summary>Result of extracting one J2K frame from a DCP MXF.</summary>
public record FrameResult(
    bool   Ok,
    string DataUrl,
    int    Width,
    int    Height,
    string Error);

// ── DCP metadata ──────────────────────────────────────────────────────────────

/// <summary>Result of opening and parsing a DCP folder.</summary>
public record DcpOpenResult(
    bool        Ok,
    DcpMetadata? Metadata,
    string      Error);

/// <summary>H.264 proxy transcode result.</summary>
public record DcpProxyResult(
    bool   Ok,
    string ProxyPath,        // absolute path to the .mp4 proxy
    string Error,
    bool   Cached    = false);  // true = proxy already existed

// ── Playback guidance ─────────────────────────────────────────────────────────

/// <summary>One playback guidance entry.</summary>
public record GuidanceEntry(
    PlaybackImpact Impact,
    string         ImpactLabel,
    string         ImpactColor,
    string         ImpactSummary,
    string         Meaning,
    string         Action,
    bool           IsFalsePositive);

/// <summary>Serialisation helpers for PlaybackImpact.</summary>
public static class PlaybackImpactHelper
{
    /// <summary>
    /// Maps each impact level to its text key. Any value outside the named members, such as a cast
    /// integer, becomes "tool-issue" rather than throwing, so serialisation never fails on an
    /// unexpected level.
    /// </summary>
    public static string ToKey(PlaybackImpact impact) => impact switch
    {
        PlaybackImpact.WillNotPlay  => "will-not-play",
        PlaybackImpact.MayFail      => "may-fail",
        PlaybackImpact.Glitch       => "glitch",
        PlaybackImpact.BestPractice => "best-practice",
        PlaybackImpact.Cosmetic     => "cosmetic",
        PlaybackImpact.ToolIssue    => "tool-issue",
        PlaybackImpact.Note         => "note",
        _                           => "tool-issue"
    };

    /// <summary>
    /// Inverse of ToKey; the two tables must stay in step so every key round-trips. Matching is
    /// exact and case-sensitive, and null, empty or unknown keys all fall back to ToolIssue, so a
    /// typo in stored data is read as a tool problem instead of raising an error.
    /// </summary>
    public static PlaybackImpact FromKey(string key) => key switch
    {
        "will-not-play"  => PlaybackImpact.WillNotPlay,
        "may-fail"       => PlaybackImpact.MayFail,
        "glitch"         => PlaybackImpact.Glitch,
        "best-practice"  => PlaybackImpact.BestPractice,
        "cosmetic"       => PlaybackImpact.Cosmetic,
        "tool-issue"     => PlaybackImpact.ToolIssue,
        "note"           => PlaybackImpact.Note,
        _                => PlaybackImpact.ToolIssue
    };
}
