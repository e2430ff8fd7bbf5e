namespace SelreRa.Core.QC;

/// <summary>Per-edge histograms for one program, sized to the frame
/// (Width, Height). Frames counts the entries of the top histogram.</summary>
public sealed record BlankingProgramHistograms(
    int Width,
    int Height,
    int[] Top,
    int[] Bottom,
    int[] Left,
    int[] Right)
{
    /// <summary>
    /// Counting only Top assumes every frame adds one entry to each edge histogram. A long total
    /// keeps large int bins from overflowing.
    /// </summary>
    public long Frames
    {
        get { long s = 0; foreach (var v in Top) s += v; return s; }
    }

    /// <summary>Sum two histograms; <paramref name="a"/> wins when dims differ.</summary>
    public static BlankingProgramHistograms? Merge(
        BlankingProgramHistograms? a,
        BlankingProgramHistograms? b)
    {
        static int[] Add(int[] x, int[] y)
        {
            // Cloning leaves both inputs unchanged. The result keeps x's length, and any bins
            // beyond it in y are dropped.
            var r = (int[])x.Clone();
            for (var i = 0; i < r.Length && i < y.Length; i++) r[i] += y[i];
            return r;
        }
        if (a is null) return b;
        if (b is null) return a;
        // When the frame sizes differ, b is dropped without any signal, so the merged counts cover
        // a's program only.
        if (a.Width != b.Width || a.Height != b.Height) return a;
        return new BlankingProgramHistograms(
            a.Width, a.Height,
            Add(a.Top, b.Top), Add(a.Bottom, b.Bottom),
            Add(a.Left, b.Left), Add(a.Right, b.Right));
    }
}
