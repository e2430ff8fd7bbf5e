using System.Collections.Generic;

namespace SelreRa.Core.Decut
{
    /// <summary>One clip as written in an AAF composition: where it ran on the record and where its media came from.</summary>
    public sealed record AafClip(
        string Track,
        string TrackName,
        long RecordStart,
        long Length,
        string SourceMobId,
        long SourceStart,
        string Url,
        string Name);

    /// <summary>One sequence (composition) out of the project.</summary>
    public sealed record AafComposition(string Name, string MobId, double Fps, string StartTimecode, IReadOnlyList<AafClip> Clips);

    /// <summary>A source Mob with its name and the paths of its media.</summary>
    public sealed record AafMedia(string MobId, string Name, IReadOnlyList<string> Urls);

    /// <summary>What one AAF file contains.</summary>
    public sealed record AafRead(
        IReadOnlyList<AafComposition> Compositions,
        IReadOnlyList<AafMedia> Media,
        IReadOnlyList<string> Notes);
}
