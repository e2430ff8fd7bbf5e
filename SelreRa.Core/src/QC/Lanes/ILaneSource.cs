namespace SelreRa.Core.QC.Lanes;

/// <summary>
/// One measured lane for the timeline: its identity, how it is drawn, its legal limits and
/// its samples.
/// </summary>
public interface ILaneSource
{
    string LaneId { get; }
    string Title { get; }
    string Tier { get; }
    LaneKind Kind { get; }
    double? LegalMin { get; }
    double? LegalMax { get; }
    IReadOnlyList<LaneSample> GetSamples();
}
