using System.Text.Json;
using System.Text.Json.Serialization;
using SelreRa.Core.Licensing;

namespace SelreRa.Core.Decut;

/// <summary>
/// Hands a conformed timeline to Premiere as a plain data package.
///
/// What this adds beyond DecutConformFormats.Xmeml:
///  1. Every shot carries its own source rate, so mixed-rate sources each
///     keep their own fps rather than being squeezed onto one.
///  2. Retimed shots are flagged, and a separate xmeml holding only those
///     shots is attached when there are any.
///  3. An unambiguous JSON sidecar, so downstream tooling never has to
///     re-derive shot identity, gaps, or scale/center motion from the
///     dialect-specific XML.
/// </summary>
public static class DecutPremiereHandoff
{
    public const int Version = 1;

    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        WriteIndented = false,
    };

    public sealed record Sequence(
        string Name,
        int Width,
        int Height,
        double Fps,
        int Frames);

    /// <summary>Scale in percent and the clip center as a fraction of the
    /// sequence frame.</summary>
    public sealed record Motion(double Scale, double X, double Y);

    public sealed record Shot(
        int Number,
        string Path,
        double FileFps,
        long FileFrames,
        int SourceIn,
        int SourceOut,
        int RecordIn,
        int RecordOut,
        double SpeedPercent,
        bool Retimed,
        Motion? Motion,
        int AudioChannels);

    public sealed record Gap(int RecordIn, int RecordOut, string Reason);

    public sealed record Handoff(
        int Version,
        Sequence Sequence,
        IReadOnlyList<Shot> Shots,
        IReadOnlyList<Gap> Gaps,
        string? RetimedXmeml);

    /// <summary>
    /// A tolerance of 0.5 percent: 99.6 counts as normal speed, while 99.4 counts as retimed.
    /// </summary>
    public static bool IsRetimed(ConformTimelineClip c)
        => Math.Abs(c.SpeedPercent - 100.0) > 0.5;

    public static Handoff Build(ConformTimeline t, string sequenceName)
    {
        // The licence check runs before any part of the handoff is built.
        LicenseSecret.Require("License invalid — cannot hand the conformed timeline to Premiere.");
        // Non-positive sizes default to 1920x1080. This also keeps the motion divisions away from
        // zero.
        int seqW = t.Width > 0 ? t.Width : 1920;
        int seqH = t.Height > 0 ? t.Height : 1080;

        var shots = new List<Shot>();
        foreach (var c in t.Clips)
        {
            var facts = c.Facts;
            // A missing or non-positive file rate falls back to the timeline rate.
            var fps = facts is { Fps: > 0 } ? facts.Fps : t.Fps;
            // Source length in frames at the shot's own rate. For example, 10 s at 23.976 fps is
            // 239.76, which rounds to 240. With no duration, SourceOut is the lower bound.
            var durationFrames = facts is { DurationSeconds: > 0 }
                ? (long)Math.Round(facts.DurationSeconds * fps)
                : c.SourceOut;
            Motion? motion = null;
            var p = DecutConformFormats.Place(c, seqW, seqH);
            // Motion stays null when placement is absent or is an identity fit. When source facts
            // are missing, the sequence size stands in for the clip size.
            if (p is not null && !p.IsIdentityFor(facts?.Width ?? seqW, facts?.Height ?? seqH, seqW, seqH))
            {
                // Scale is a percent and the center is a fraction of the frame. For example, Scale
                // 1.2 gives 120, and Dx 192 on a 1920-wide sequence gives X 0.6.
                motion = new Motion(
                    Math.Round(p.Scale * 100.0, 4),
                    Math.Round(0.5 + p.Dx / seqW, 6),
                    Math.Round(0.5 + p.Dy / seqH, 6));
            }
            shots.Add(new Shot(
                c.ShotNumber,
                c.SourcePath,
                fps,
                durationFrames,
                c.SourceIn,
                c.SourceOut,
                c.RecordStart,
                c.RecordEnd,
                c.SpeedPercent,
                IsRetimed(c),
                motion,
                Math.Max(0, facts?.AudioChannels ?? 0)));
        }

        var gaps = t.Gaps
            .Select(g => new Gap(g.RecordStart, g.RecordEnd, g.Reason))
            .ToList();

        // A separate xmeml holding only the retimed shots, without gaps;
        // none when no shot is retimed.
        var retimedOnly = t.Clips.Where(IsRetimed).ToList();
        // Null when no shot is retimed.
        string? xmeml = retimedOnly.Count == 0
            ? null
            : DecutConformFormats.Xmeml(t with { Title = sequenceName + " - retimed shots", Clips = retimedOnly, Gaps = Array.Empty<ConformTimelineGap>() });

        var seq = new Sequence(sequenceName, seqW, seqH, t.Fps, t.Frames);
        return new Handoff(Version, seq, shots, gaps, xmeml);
    }

    public static string ToJson(Handoff h) => JsonSerializer.Serialize(h, Options);
}
