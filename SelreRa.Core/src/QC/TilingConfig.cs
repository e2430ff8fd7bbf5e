namespace SelreRa.Core.QC;

/// <summary>
/// Per-pass tiling parameters. Owned by the driver; the analyzer reads. Defaults
/// are conservative: a 2x3 tile grid plus the full frame, 15% overlap fractions
/// between neighbours, native-extraction path on.
/// </summary>
public sealed record TilingConfig
{
    /// <summary>Number of tile rows. Must be &gt;= 1.</summary>
    public int Rows { get; init; } = 2;

    /// <summary>Number of tile columns. Must be &gt;= 1.</summary>
    public int Cols { get; init; } = 3;

    /// <summary>
    /// Fractional overlap between adjacent tiles. Each tile is enlarged by
    /// <c>OverlapFrac * cellSize</c> on each shared edge so an artefact straddling
    /// the boundary is visible in at least one tile.
    /// </summary>
    public double OverlapFrac { get; init; } = 0.15;

    /// <summary>
    /// Run a full-frame variant (no tile crop) alongside the tiles. For a
    /// subject-framed video the tile detections still have to agree with the
    /// full frame.
    /// </summary>
    public bool IncludeFullFrame { get; init; } = true;

    /// <summary>
    /// Minimum shorter-edge of the source frame before tiling kicks in. Below
    /// this the tile crops are too small to be useful and only the full frame
    /// is processed.
    /// </summary>
    public int MinSourceDimension { get; init; } = 720;

    /// <summary>Aggregation policy across variants. Default Hierarchical.</summary>
    public TilingAggregation Aggregation { get; init; } = TilingAggregation.Hierarchical;

    /// <summary>
    /// True (default): each tile is decoded natively (libavcodec seeks or scales-down
    /// then crops); no full-size RGBA is allocated or GPU-transferred.
    /// False: a full-res RGBA is decoded and cropped on the CPU per tile. Legacy path.
    /// </summary>
    public bool NativeExtraction { get; init; } = true;

    /// <summary>
    /// Returns the first failing rule as a message, or null when every setting is usable. Rules are
    /// checked in declaration order, so only one fault is reported per call.
    /// </summary>
    public string? Validate()
    {
        if (Rows < 1)
            return $"TilingConfig.Rows must be >= 1 (got {Rows})";
        if (Cols < 1)
            return $"TilingConfig.Cols must be >= 1 (got {Cols})";
        // The upper bound is exclusive: at 0.5 each side would grow by half a cell, so a tile
        // would reach its neighbour's centre and the overlap would equal a whole cell.
        if (OverlapFrac < 0 || OverlapFrac >= 0.5)
            return $"TilingConfig.OverlapFrac must be in [0.0, 0.5) (got {OverlapFrac:F3})";
        if (MinSourceDimension < 1)
            return $"TilingConfig.MinSourceDimension must be >= 1 (got {MinSourceDimension})";
        // Only the native path passes validation; a config with it turned off is rejected, never
        // silently run.
        if (!NativeExtraction)
            return "TilingConfig.NativeExtraction = false is not yet supported; set to true";
        return null;
    }
}
