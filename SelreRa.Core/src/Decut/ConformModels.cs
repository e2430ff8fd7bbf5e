using System.Collections.Generic;
namespace SelreRa.Core.Decut
{
    /// <summary>One variant of a reel shot: a source and its matched offset.</summary>
    public sealed record ConformOption(
        string SourceId, int SourceStartFrame, int Frames,
        int Votes, double Coverage, bool InProject, int RootRank,
        bool Ambiguous = false, double? AudioScore = null,
        ConformLineage Lineage = ConformLineage.Unknown,
        int? FineBits = null,
        double Speed = 1.0,
        double SourceFps = 0,
        ConformFraming Framing = ConformFraming.Full,
        bool Manual = false)
    {
        /// <summary>
        /// These init-only values default to null or false, so an option built from the positional
        /// parameters alone carries none of them.
        /// </summary>
        public ConformFound? Found { get; init; }

        public PictureBox? Box { get; init; }

        public double? MotionScore { get; init; }

        public double? NormBits { get; init; }

        public bool PlacedBySound { get; init; }

        public double? SoundMarginBits { get; init; }

        /// <summary>The chosen frame shift (null = not yet nudged).</summary>
        public int? NudgedFrames { get; init; }
    }

    /// <summary>One shot of the conform. <paramref name="Options"/> holds the
    /// possible matches for the whole shot.</summary>
    public sealed record ConformShot(
        int RenderStart, int RenderEnd, IReadOnlyList<ConformOption> Options)
    {
        /// <summary>
        /// Both ends are inclusive, so RenderStart 10 and RenderEnd 14 give 5 frames, and equal
        /// ends give one frame.
        /// </summary>
        public int Frames => RenderEnd - RenderStart + 1;

        public bool PlainPicture { get; init; }

        public bool StillPicture { get; init; }

        /// <summary>-1 by default.</summary>
        public int Origin { get; init; } = -1;

        public bool Doubtful { get; init; }
    }

    /// <summary>
    /// A render range for which no match was found, kept with a source, its start frame and
    /// FineBits.
    /// </summary>
    public sealed record ConformRejection(
        int RenderStart, int RenderEnd, string SourceId, int SourceStartFrame, int FineBits, bool PlainPicture);
}
