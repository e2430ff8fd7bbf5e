namespace SelreRa.Core.Mxf;

/// <summary>
/// One segment row recovered from an AS-11 DPP descriptive-metadata set: part number and
/// total, with <see cref="Start"/> and <see cref="Duration"/> as frame counts.
/// </summary>
public sealed record As11Segment(int PartNumber, int PartTotal, long Start, long Duration)
{
    /// <summary>
    /// End is exclusive: Start 100 with Duration 25 gives 125, the first frame after the segment.
    /// </summary>
    public long End => Start + Duration;
}
