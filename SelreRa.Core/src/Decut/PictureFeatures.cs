using System.Runtime.InteropServices;

namespace SelreRa.Core.Decut;

/// <summary>
/// Per-frame features stored FLAT: one float list holding every frame's grey[272], one ulong list for the
/// plain dHash, one for the normalised dHash. Accessors return spans onto those lists' memory, so a frame is
/// never a separate object.
/// </summary>
public sealed class PictureFeatures
{
    public const int W = 17, H = 16, Cells = W * H;          // 272
    public const int ThumbW = 68, ThumbH = 64;               // the shared extraction thumb

    private readonly List<float> _grey = [];
    private readonly List<ulong> _norm = [];
    private readonly List<ulong> _plain = [];

    /// <summary>
    /// Each frame holds four hash words, so the frame count is the word count divided by four.
    /// </summary>
    public int Count => _norm.Count / 4;

    /// <summary>
    /// The span points into the list's own backing array, so any later Add that grows the list
    /// leaves it pointing at stale memory.
    /// </summary>
    public ReadOnlySpan<float> Grey(int i) => CollectionsMarshal.AsSpan(_grey).Slice(i * Cells, Cells);
    public ReadOnlySpan<ulong> Norm(int i) => CollectionsMarshal.AsSpan(_norm).Slice(i * 4, 4);
    public ReadOnlySpan<ulong> Plain(int i) => CollectionsMarshal.AsSpan(_plain).Slice(i * 4, 4);

    /// <summary>Append one frame. Used when the source isn't random-access (a live camera) — offline builds in parallel.</summary>
    public void Add(float[] thumb)
    {
        var (g, p, n) = Of(thumb);
        _grey.AddRange(g);
        _plain.AddRange(p);
        _norm.AddRange(n);
    }

    private static (float[] grey, ulong[] plain, ulong[] norm) Of(float[] thumb)
    {
        // The plain hash is taken from the shrunk grey thumb, and the same 17×16 grid is kept as
        // the frame's grey cells.
        var grey = DecutPicture.Shrink(thumb, ThumbW, ThumbH, W, H);
        var plain = new ulong[4];
        var norm = new ulong[4];
        DecutPicture.DHash256(grey, plain);
        // Normalising at full thumb size before shrinking lets the local mean and spread be
        // measured on real pixels. Radius is max(2, 64/16) = 4, a 9×9 window.
        DecutPicture.DHash256(DecutPicture.Shrink(
            DecutPicture.LocalNorm(thumb, ThumbW, ThumbH, Math.Max(2, Math.Min(ThumbW, ThumbH) / 16)),
            ThumbW, ThumbH, W, H), norm);
        return (grey, plain, norm);
    }

    /// <summary>Features for <paramref name="count"/> frames, extracted in parallel.</summary>
    public static PictureFeatures Build(int count, Func<int, float[]> thumbOf)
    {
        // Results go into fixed slots by index, so the parallel work needs no lock and frame order
        // is preserved when they are appended below.
        var parts = new (float[] grey, ulong[] plain, ulong[] norm)[count];
        Parallel.For(0, count, i => parts[i] = Of(thumbOf(i)));
        var f = new PictureFeatures();
        f._grey.Capacity = count * Cells; f._norm.Capacity = count * 4; f._plain.Capacity = count * 4;
        foreach (var p in parts) { f._grey.AddRange(p.grey); f._plain.AddRange(p.plain); f._norm.AddRange(p.norm); }
        return f;
    }
}
