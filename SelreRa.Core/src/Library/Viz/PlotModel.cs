using SelreRa.Core.Library;
namespace SelreRa.Core.Library.Viz;

/// <summary>A file on the tape. VolumeId orders the tape; Folder+Name the label.</summary>
public sealed record PlotFile(long FileId, long VolumeId, string Folder, string Name, long DurationUs);

/// <summary>A pairs row. PairId is what a mark keys on.</summary>
public sealed record PlotPair(long PairId, long FileA, long FileB, string Kind, PlotEvidence Evidence, string? Call = null);

/// <summary>A directory block: a consecutive tape span, in hours.</summary>
public sealed record PlotBlock(string Key, string Label, double Start, double End)
{
    public double Length => End - Start;
}

/// <summary>One rendered pair mark on the hour tape.</summary>
public sealed record PlotMark(long PairId, PlotMarkShape Shape, double X0, double X1, double Y0, double Y1,
    PlotEvidence Evidence, string? Kind, string? Call);

// ---- Time model ----

/// <summary>
/// Appended-sequence time tape. Every Duration > 0 file takes the interval
/// [cursor, cursor + dur) where dur is in HOURS; the cursor only advances.
/// No drawn gaps between blocks; files without a positive duration are excluded.
/// </summary>
public sealed class PlotTape
{
    /// <summary>FileId -> (start, durationHours).</summary>
    public IReadOnlyDictionary<long, (double Start, double Dur)> Position { get; }
    public IReadOnlyList<PlotBlock> Blocks { get; }
    public double Total { get; }
    public int NoDuration { get; }

    private PlotTape(Dictionary<long, (double, double)> pos, List<PlotBlock> blocks, double total, int noDur)
    {
        Position = pos;
        Blocks = blocks;
        Total = total;
        NoDuration = noDur;
    }

    /// <summary>
    /// Order the files (by volume/folder/name, or by name), lay durations end-to-end, and record
    /// block bounds as given by <paramref name="blockOf"/>. Blocks are only split for the default order.
    /// </summary>
    public static PlotTape Build(IEnumerable<PlotFile> files, PlotOrder order, Func<PlotFile, (string Key, string Label)>? blockOf = null)
    {
        var all = files.ToList();
        var withDur = all.Where(f => f.DurationUs > 0).ToList();
        var noDur = all.Count - withDur.Count;
        // FileId breaks the remaining ties, so equal names or folders still give a repeatable
        // layout.
        List<PlotFile> seq = order == PlotOrder.ByName
            ? withDur.OrderBy(f => f.Name, StringComparer.Ordinal).ThenBy(f => f.FileId).ToList()
            : withDur.OrderBy(f => f.VolumeId).ThenBy(f => f.Folder, StringComparer.Ordinal).ThenBy(f => f.Name, StringComparer.Ordinal).ThenBy(f => f.FileId).ToList();

        var pos = new Dictionary<long, (double, double)>();
        var blocks = new List<PlotBlock>();
        double cur = 0;
        string? curKey = null;
        string? curLabel = null;
        double blockStart = 0;
        foreach (var f in seq)
        {
             // Block keys are used only for the default order with a blockOf supplied; otherwise
             // every file shares the empty key, so the tape ends up as a single block.
             var dayIndex = order != default(PlotOrder) || blockOf == null
                ? ("", "")
                : blockOf(f);
            // A block closes when the key changes between adjacent files in sequence order, so a
            // key that reappears later opens a new block instead of extending the earlier one.
            if (curKey != null && dayIndex.Item1 != curKey)
            {
                // The closing block ends where the next begins, so blocks tile [0, Total) with no
                // gaps.
                blocks.Add(new PlotBlock(curKey, curLabel!, blockStart, cur));
                blockStart = cur;
            }
            curKey = dayIndex.Item1;
            curLabel = dayIndex.Item2;
            // Microseconds to hours: 5,400,000,000 us / 3,600,000,000 = 1.5 h.
            double dur = f.DurationUs / 3_600_000_000.0;
            pos[f.FileId] = (cur, dur);
            cur += dur;
        }
        // Null only when no file had a positive duration, which leaves Blocks empty and Total 0.
        if (curKey != null)
        {
            blocks.Add(new PlotBlock(curKey, curLabel!, blockStart, cur));
        }
        return new PlotTape(pos, blocks, cur, noDur);
    }

    public bool Has(long fileId) => Position.ContainsKey(fileId);
    /// <summary>
    /// Throws KeyNotFoundException for files left off the tape; call Has first.
    /// </summary>
    public double Mid(long fileId) => Position[fileId].Start + Position[fileId].Dur / 2;
}
