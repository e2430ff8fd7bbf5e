namespace SelreRa.Core.QC;

/// <summary>How the per-tile classifications of a frame are folded into one result.</summary>
public enum TilingAggregation
{
    Hierarchical,
    MajorityVote,
}
