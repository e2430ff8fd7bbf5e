using SelreRa.Core.Imaging;
using SelreRa.Core.QC;

namespace SelreRa.Core.DCP;

/// <summary>
/// Measures the letterbox bars of a picture track from decoded picture frames and
/// reports them as <see cref="PictureBars"/>.
/// </summary>
public static class ActivePictureProbe
{
    /// <summary>Number of frames sampled across the track by default.</summary>
    public const int DefaultSamples = 12;

    /// <summary>Bars thinner than this fraction of the frame height are treated as no bar.</summary>
    public const double MinBarFraction = 0.02;

    /// <summary>
    /// Active-picture ROWS [top, bottomExclusive) of one decoded frame, or null when
    /// no content edges could be found.
    /// </summary>
    public static (int Top, int BottomExclusive)? ContentRows(in RaldenixImage frame)
    {
        var counts = BlankingSnap.BuildCounts(in frame, 16, 16);
        if (counts is null) return null;

        var edges = BlankingSnap.DetectEdges(counts, 8);
        var half = BlankingEdgeRefiner.ToHalfCrossing(
            frame, counts, edges.topRow, edges.bottomRow, edges.leftCol, edges.rightCol);
        if (half.Top is not { } t || half.Bottom is not { } bm) return null;
        return (t, bm);
    }

    /// <summary>Smallest content-free TOP margin and smallest BOTTOM margin across
    /// the sampled frames. Bars thinner than <see cref="MinBarFraction"/> of the
    /// height are reported as 0.</summary>
    public static PictureBars FromContentRows(
        IEnumerable<(int Top, int BottomExclusive)?> frames, int width, int height)
    {
        // Top starts at int.MaxValue and bottom at -1 so that the first non-null frame always
        // replaces both; across frames the smallest top and largest bottom win, giving the
        // thinnest bars.
        int top = int.MaxValue, bottom = -1;
        foreach (var f in frames)
        {
            if (f is null) continue;
            if (f.Value.Top < top) top = f.Value.Top;
            if (f.Value.BottomExclusive > bottom) bottom = f.Value.BottomExclusive;
        }
        // When every frame is null, bottom stays -1, so the whole frame is reported as active with
        // no bars.
        if (bottom < 0 || height <= 0) return new PictureBars(0, 0, width, height); // nothing measured
        // Top bar = rows above the first content row; bottom bar = rows below the last.
        int barTop = top, barBottom = height - 1 - bottom;
        // Example: for a height of 1080, 1080 * 0.02 = 21.6, which rounds up to a threshold of 22
        // rows.
        int minBar = (int)Math.Ceiling(height * MinBarFraction);
        return new PictureBars(barTop >= minBar ? barTop : 0,
                               barBottom >= minBar ? barBottom : 0, width, height);
    }

    /// <summary>
    /// Detect the bars by decoding evenly spaced sample frames of the supplied picture
    /// track files, read back to back. <paramref name="readerFactory"/> opens one reader
    /// per path; this probe owns their disposal. Returns null when nothing could be
    /// read or decoded.
    /// </summary>
    public static PictureBars? Detect(
        Func<string, IMxfFrameReader> readerFactory,
        IReadOnlyList<string> picturePaths, int lowresLevel, int samples = DefaultSamples)
    {
        if (readerFactory is null || picturePaths is null
            || picturePaths.Count == 0 || samples < 1) return null;
        var readers = new List<IMxfFrameReader>(picturePaths.Count);
        try
        {
            foreach (var p in picturePaths) readers.Add(readerFactory(p));
            using var stitched = new StitchedMxfFrameReader(readers);
            // Once stitched takes the readers, the list is swapped for an empty one so the finally
            // block does not dispose them a second time. If the stitched constructor throws, the
            // old list is still in place and finally disposes what was opened.
            readers = new List<IMxfFrameReader>(); // owned & disposed by `stitched`
            int total = stitched.FrameCount;
            if (total <= 0) return null;
            using var dec = new SelreRa.Core.DCP.Decode.OpenJpegDecoder();
            var rows = new List<(int, int)?>();
            int w = 0, hPx = 0;
            for (int k = 0; k < samples; k++)
            {
                // The sample is taken at the middle of each of the equal slices. Example: with
                // total = 100 and samples = 12, k = 0 gives index 4 and k = 11 gives index 95. The
                // Min keeps the index inside the track when total < samples.
                int idx = Math.Min(total - 1, (int)((k + 0.5) / samples * total));
                var xyz = dec.Decode(stitched.ReadFrame(idx), lowresLevel);
                w = xyz.Width; hPx = xyz.Height;
                var frame = new RaldenixImage(w, hPx, Decode.XyzColorConverter.ConvertToBgra32(xyz));
                rows.Add(ContentRows(frame));
            }
            // Width and height come from the last decoded frame, so every sample is assumed to
            // have the same size.
            if (w <= 0) return null;
            return FromContentRows(rows, w, hPx);
        }
        catch { return null; }
        finally
        {
            foreach (var r in readers) { try { r.Dispose(); } catch { } }
        }
    }
}
