using SelreRa.Core.QC;

namespace SelreRa.Core.Tiling;

/// <summary>
/// One tile region of a frame, expressed in source-pixel coordinates
/// (left, top, width, height). The full-frame crop is conventionally
/// <c>new TileBox(0, 0, w, h)</c>.
/// </summary>
public readonly record struct TileBox(int X, int Y, int W, int H);

/// <summary>
/// One inference input crop. <paramref name="Box"/> is in source
/// pixels. <paramref name="TileIndex"/> is a small 0-based id used to
/// key cache entries and winner lookups.
/// </summary>
/// <param name="TileIndex">0-based unique id within the frame's tile plan.</param>
/// <param name="IsFullFrame">True iff <paramref name="Box"/> covers the whole frame.</param>
/// <param name="Box">Source-pixel rectangle for this tile.</param>
public sealed record TileSpec(
    int TileIndex,
    bool IsFullFrame,
    TileBox Box);

/// <summary>
/// Per-tile inference output: the tile's metadata, its argmax class,
/// and the per-class post-sigmoid probabilities (length = NumClasses /
/// registry.ClassNames.Length).
/// </summary>
/// <param name="Spec">The originating <see cref="TileSpec"/>.</param>
/// <param name="ClassName">argmax class name, e.g. "empty" or "playbook".</param>
/// <param name="Confidence">post-sigmoid probability of <paramref name="ClassName"/>.</param>
/// <param name="AllScores">post-sigmoid probabilities for every class on the model; length matches the model head.</param>
public sealed record TileResult(
    TileSpec Spec,
    string ClassName,
    float Confidence,
    float[] AllScores)
{
    /// <summary>
    /// These forward to Spec so callers need not reach through it.
    /// </summary>
    public int TileIndex => Spec.TileIndex;
    public bool IsFullFrame => Spec.IsFullFrame;
    public TileBox Box => Spec.Box;
}

/// <summary>
/// Aggregated result for one frame after the tiling pipeline runs.
/// <paramref name="ClassName"/> / <paramref name="Confidence"/> /
/// <paramref name="AllScores"/> are the SAME fields <c>OverlayClassifier.ClassifyAsync</c>
/// reports, so downstream consumers (CSV schema, classification cache,
/// alignment, ground truth) treat a tiled inference identically to a
/// single-pass one.
/// </summary>
/// <param name="ClassName">Final class after winner selection + tie-break.</param>
/// <param name="Confidence">Post-sigmoid probability of <paramref name="ClassName"/> on the winning tile.</param>
/// <param name="AllScores">Per-class probabilities at the winning tile.</param>
/// <param name="PerTile">All tiles inferenced for this frame in source order.</param>
/// <param name="WinnerTileIndex">Index of the winning tile (null iff <see cref="PerTile"/> is empty).</param>
public sealed record TiledFrameResult(
    string ClassName,
    float Confidence,
    float[] AllScores,
    IReadOnlyList<TileResult> PerTile,
    int? WinnerTileIndex);

/// <summary>
/// Pure tiling geometry. No ORT, no I/O.
/// </summary>
public static class TilingPlanner
{
    /// <summary>
    /// Centered-grid tile planner.
    ///
    /// Geometry recipe:
    ///
    /// * The full-frame tile (when included) covers the whole source
    ///   frame.
    /// * Tile width / height each = centerSpan * (1 + OverlapFrac)
    ///   where centerSpan = frame dim / grid count.
    /// * Tile centers march at frame_dim / grid_count spacing (so a
    ///   3-col grid spaces centers at 640 px for a 1920-wide frame).
    /// * Crops are clipped to stay inside the source frame; edge tiles
    ///   are trimmed so that x &gt;= 0 and x + w &lt;= frameW (likewise
    ///   for y / h).
    /// * Tiny sources (min dim &lt; <paramref name="config"/>.MinSourceDimension)
    ///   skip the grid entirely; the full-frame tile is the only
    ///   inference pass per frame.
    /// * Grid axes of size &lt; 1 skip the grid too (the planner
    ///   degenerates to "just the full-frame tile").
    ///
    /// The resulting list is ordered with the full-frame tile first
    /// (TileIndex = 0) and then the grid tiles in row-major scan
    /// order.
    /// </summary>
    /// <param name="frameW">Source frame width in pixels. Must be &gt; 0.</param>
    /// <param name="frameH">Source frame height in pixels. Must be &gt; 0.</param>
    /// <param name="config">Tiling configuration (grid / overlap / etc.).</param>
    /// <returns>
    /// Tile plan in evaluation order. Always non-empty when
    /// <c>frameW</c> and <c>frameH</c> are positive.
    /// </returns>
    public static List<TileSpec> PlanTiles(int frameW, int frameH, TilingConfig config)
    {
        if (config is null) throw new ArgumentNullException(nameof(config));
        if (frameW <= 0) throw new ArgumentOutOfRangeException(nameof(frameW), frameW, "Frame width must be positive.");
        if (frameH <= 0) throw new ArgumentOutOfRangeException(nameof(frameH), frameH, "Frame height must be positive.");

        // Capacity covers the worst case: every grid cell plus the optional full-frame tile.
        var tiles = new List<TileSpec>(config.Rows * config.Cols + 1);
        int nextIndex = 0;

        // When present, the full-frame tile always gets TileIndex 0.
        if (config.IncludeFullFrame)
            tiles.Add(new TileSpec(nextIndex++, IsFullFrame: true, new TileBox(0, 0, frameW, frameH)));

        // A grid axis below 1 would divide by zero in the span math, and small sources skip the
        // grid entirely.
        bool skipGrid = config.Rows < 1
                     || config.Cols < 1
                     || Math.Min(frameW, frameH) < config.MinSourceDimension;

        if (skipGrid)
        {
            // No grid: if the caller declared IncludeFullFrame=false (i.e.
            // grid-only mode) we still emit the full-frame tile because
            // we have nothing else to infer on.
            if (tiles.Count == 0)
                tiles.Add(new TileSpec(0, IsFullFrame: true, new TileBox(0, 0, frameW, frameH)));
            // The returned plan is never empty here, because either the full-frame tile was
            // already added or the fallback just added it.
            return tiles;
        }

        // Centered-grid geometry. centerSpan is the per-axis distance
        // between adjacent tile centers AND the per-axis crop size
        // before overlap (so OverlapFrac = 0 produces zero-overlap
        // tiles that match the centers exactly, and OverlapFrac = k
        // inflates BOTH dims uniformly).
        double centerSpan_x = (double)frameW / config.Cols;
        // Example: frameW 1920 with 3 columns gives a span of 640. With OverlapFrac 0.25, szX is
        // 800.
        double centerSpan_y = (double)frameH / config.Rows;
        double szFactor = 1.0 + config.OverlapFrac;
        double szX = centerSpan_x * szFactor;
        double szY = centerSpan_y * szFactor;

        for (int r = 0; r < config.Rows; r++)
        {
            for (int c = 0; c < config.Cols; c++)
            {
                // Center of this grid cell in source-pixel space.
                double cx = centerSpan_x * (c + 0.5);
                double cy = centerSpan_y * (r + 0.5);

                // Position and size are rounded independently, so neighbouring tiles can differ by
                // a pixel.
                int x = (int)Math.Round(cx - szX / 2.0);
                int y = (int)Math.Round(cy - szY / 2.0);
                int w = (int)Math.Round(szX);
                int h = (int)Math.Round(szY);

                // Clip to source frame: edge tiles are trimmed to stay inside.
                if (x < 0)        { w += x; x = 0; }
                if (y < 0)        { h += y; y = 0; }
                if (x + w > frameW) w = frameW - x;
                if (y + h > frameH) h = frameH - y;

                // Degenerate tiles are dropped. nextIndex only advances on an add, so TileIndex
                // values stay contiguous.
                if (w > 0 && h > 0)
                    tiles.Add(new TileSpec(nextIndex++, IsFullFrame: false, new TileBox(x, y, w, h)));
            }
        }

        return tiles;
    }
}
