using SelreRa.Core.Reports;

namespace SelreRa.Core.QC.Lanes;

/// <summary>
/// A line-lane projection of <see cref="EditPoint"/> rows. Emits a 1 at the exact
/// FrameNumber of each row so a draw as a line lane turns the data into vertical
/// spikes at the same place the frame stepper lands. Mixing into a band lane is the
/// caller's responsibility — this class is a <see cref="LaneKind.Line"/> source.
/// </summary>
public sealed class EditPointsLaneSource : ILaneSource
{
    /// <summary>
    /// Drawn in the order given, so callers are expected to supply edit points already sorted by
    /// time.
    /// </summary>
    private readonly IReadOnlyList<EditPoint> _editPoints;
    /// <summary>
    /// Optional; when present its first and last sample times pin the lane to the full timeline
    /// span.
    /// </summary>
    private readonly LevelSeries? _rangeSource;

    public EditPointsLaneSource(IReadOnlyList<EditPoint> editPoints, LevelSeries? rangeSource = null)
    {
        _editPoints = editPoints;
        _rangeSource = rangeSource;
    }

    public string LaneId => "cuts";
    public string Title => "Cuts";
    public string Tier => "D";
    public LaneKind Kind => LaneKind.Line;
    public double? LegalMin => null;
    public double? LegalMax => null;

    public IReadOnlyList<LaneSample> GetSamples()
    {
        // Returns empty on no cuts even when a range source exists, so no baseline is drawn for a
        // cut-free clip.
        if (_editPoints is null || _editPoints.Count == 0)
            return Array.Empty<LaneSample>();

        // Emit a triple per cut — a zero sample just before, the cut sample itself,
        // and a zero just after. Without the zeros on either side the polyline
        // would smooth the spike down to a rounded shoulder; the two neighbors force
        // the trace back to baseline so each cut shows as a single-frame spike.
        double? start = null;
        // Both stay null unless the range source has at least one sample; then start and end may
        // be equal for a single frame.
        double? end = null;
        if (_rangeSource is not null && _rangeSource.Samples.Count > 0)
        {
            start = _rangeSource.Samples[0].TimeMs;
            end = _rangeSource.Samples[_rangeSource.Samples.Count - 1].TimeMs;
        }
        // Three samples per cut plus the two optional baseline anchors, e.g. 4 cuts give a
        // capacity of 14.
        var list = new List<LaneSample>(_editPoints.Count * 3 + 2);
        // The baseline anchors carry frame index 0, so only the time places them.
        if (start.HasValue)
            list.Add(new LaneSample(start.Value, 0, 0.0, 0.0, 0.0));
        foreach (var ep in _editPoints)
        {
            // All three samples share StartMs and FrameNumber, so the spike is vertical in time,
            // not spread over neighbouring frames.
            list.Add(new LaneSample(ep.StartMs, ep.FrameNumber, 0.0, 0.0, 0.0));
            list.Add(new LaneSample(ep.StartMs, ep.FrameNumber, 1.0, 0.0, 0.0));
            list.Add(new LaneSample(ep.StartMs, ep.FrameNumber, 0.0, 0.0, 0.0));
        }
        if (end.HasValue)
            list.Add(new LaneSample(end.Value, 0, 0.0, 0.0, 0.0));
        return list;
    }
}
