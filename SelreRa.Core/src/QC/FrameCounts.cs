using System.Collections.Concurrent;

namespace SelreRa.Core.QC;

/// <summary>
/// Row and column counts of one frame, from which its bar extents are read.
/// </summary>
public sealed class FrameCounts
{
    /// <summary>
    /// Width and Height are kept alongside the counts so extents can be measured against the frame
    /// size.
    /// </summary>
    public int Width { get; }
    public int Height { get; }
    public int[] RowCounts { get; }
    public int[] ColCounts { get; }

    /// <summary>
    /// The arrays are stored as given, not copied, so the caller must not reuse or mutate them
    /// after construction.
    /// </summary>
    internal FrameCounts(int w, int h, int[] rows, int[] cols)
    {
        Width = w; Height = h; RowCounts = rows; ColCounts = cols;
    }
}
