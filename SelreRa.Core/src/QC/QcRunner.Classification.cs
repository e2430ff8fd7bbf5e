using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using SelreRa.Core.Common;
using SelreRa.Core.Imaging;
using SelreRa.Core.Inference;
using SelreRa.Core.Tiling;

namespace SelreRa.Core.QC;

/// <summary>Drives the native TS-decode → classify → timeline pipeline.</summary>
public sealed partial class QcRunner
{
    // ── per-frame classification ─────────────────────────────────────────────

    private (ClassificationResult result, TileBox? winnerBox) ClassifyFrame(
        in RaldenixImage frame, AnalysisOptions options)
    {
        if (options.Tiling is not null)
        {
            // Aggregation runs against the loosest threshold across classes so no class is dropped
            // early. The per-class check below then tightens the result.
            var (tiled, box) = ClassifyTiled(in frame, options.Tiling, LoosestThreshold(options));
            // A tiled result that is not "normal" but sits below its own class threshold becomes
            // "normal" with confidence 0. The aggregators used the loosest threshold, so this
            // second check applies the stricter per-class value. A null tiled result is not caught
            // here.
            if (tiled is not null
                && tiled.ClassName != "normal"
                && tiled.Confidence < ResolveConfidenceThreshold(options, tiled.ClassName))
                return (new ClassificationResult {ClassName = "normal", Confidence = 0f,
                                                  AllScores = tiled.AllScores}, null);
            // When every crop failed or no tile was planned, tiled is null and this returns a null
            // result despite the null-forgiving operator, so callers must handle a null
            // ClassificationResult on the tiled path.
            return (tiled!, box);
        }

        // Single full-frame path.  We classify, then apply the same per-class
        // threshold that ClassificationTester uses for its "normal" override
        // (`if (!options.ClassThresholds.ContainsKey(result.ClassName) ||
        // bestConf < options.ClassThresholds[result.ClassName]) result =
        // normal`).  Stays bit-for-bit compatible with the tester – and keeps
        // the plain (non-tiled) ClassificationTester.exe on the exact same
        // threshold logic, same as before this call-site existed inside
        // SelreRa itself.  The winner-box is always null here – a
        // full-frame decision has no localised event region (the whole
        // frame is the event).
        var raw = _classifier.Classify(in frame);
        // A "normal" raw result is compared against its own threshold too. When it falls below, it
        // is replaced by "normal" with confidence 0 and the model's scores are kept.
        if (raw.Confidence < ResolveConfidenceThreshold(options, raw.ClassName))
            return (new ClassificationResult {ClassName = "normal", Confidence = 0f,
                                              AllScores = raw.AllScores}, null);
        return (raw, null);
    }

    /// <summary>
    /// Returns a null result when no tile could be cropped. The winner box is null whenever no
    /// single tile decided the frame.
    /// </summary>
    private (ClassificationResult? result, TileBox? winnerBox) ClassifyTiled(
        in RaldenixImage frame, TilingConfig cfg, float threshold)
    {
        var plan = TilingPlanner.PlanTiles(frame.Width, frame.Height, cfg);

        // Materialise each crop as an owned RaldenixImage.  Tiles land non-
        // contiguously (column stride = full source stride), and the batch
        // inference path expects contiguous-by-construction input; cropping
        // up-front is the fastest way to make the loop downstream agnostic
        // to the source's row stride.
        var crops = new List<RaldenixImage>(plan.Count);
        var specs = new List<TileSpec>(plan.Count);
        foreach (var tile in plan)
        {
            try
            {
                crops.Add(CropCopy(in frame, tile.Box.X, tile.Box.Y, tile.Box.W, tile.Box.H));
                // The spec is added only after its crop succeeds, so specs[i] always matches
                // crops[i]. Adding it first would pair batch results with the wrong tiles.
                specs.Add(tile);
            }
            catch (Exception ex)
            {
                // Print so production tiled-pass failures (e.g. degenerate
                // crop sizes on unusual resolutions, or OOM on large frames
                // with many tiles) are diagnosable instead of silently
                // falling back to either-class.  Mirrors ClassificationTester's
                // "Tile N extract: <message>" diagnostic output.
                Console.WriteLine($"[QcRunner] Tile {tile.TileIndex} (fullFrame={tile.IsFullFrame}, "
                    + $"box={tile.Box.X},{tile.Box.Y},{tile.Box.W}x{tile.Box.H}) "
                    + $"extract failed: {ex.Message}");
            }
        }
        if (crops.Count == 0) return (null, null);

        // Indexing specs by i assumes ClassifyBatch returns one result per crop, in input order.
        var classified = _classifier.ClassifyBatch(crops);
        var tileResults = new List<TileResult>(classified.Count);
        for (int i = 0; i < classified.Count; i++)
            tileResults.Add(new TileResult(specs[i], classified[i].ClassName,
                                          classified[i].Confidence, classified[i].AllScores));

        // This guards against an empty batch result, so the aggregators can read tiles[0] without
        // a check.
        if (tileResults.Count == 0) return (null, null);

        // Any aggregation value that is not listed, including future ones, falls back to
        // max-confidence.
        var tiledResult = cfg.Aggregation switch
        {
            TilingAggregation.MajorityVote => AggregateMajorityVote(tileResults, threshold),
            TilingAggregation.Hierarchical => AggregateHierarchical(tileResults, threshold),
            _                              => AggregateMaxConfidence(tileResults, threshold),
        };

        // Look up the winning tile's TileBox from WinnerTileIndex so the
        // planner / chart / slate-dump pipeline can attach a forensic crop
        // to the run.  -1 (or out-of-range) means no tile won on its
        // own – leave the box null so the run renders without an
        // attached bbox image.
        TileBox? winnerBox = null;
        // The index is looked up by position in tileResults. It matches the tile only while
        // TileIndex equals the list position, so a failed crop earlier in the plan can shift
        // positions.
        if (tiledResult.WinnerTileIndex is int idx && idx >= 0 && idx < tileResults.Count)
            winnerBox = tileResults[idx].Box;

        return (new ClassificationResult
        {
            ClassName = tiledResult.ClassName,
            Confidence = tiledResult.Confidence,
            AllScores = tiledResult.AllScores,
        }, winnerBox);
    }
    
    /// <summary>
    /// Class names that name a full-frame (non-localised) event during
    /// hierarchical aggregation – i.e. the event IS the whole frame
    /// rather than a sub-region of it.  These rules CANNOT fire on a
    /// crop tile (a tile is by construction a sub-region, so a
    /// full-frame event class appearing on a tile is by definition
    /// wrong) and therefore live in a global pre-pass that's tried
    /// strictly BEFORE the per-tile vote.  A known full-frame event
    /// gets priority over any tile class that happens to fire – no
    /// race conditions about which tile wins, for full-frame events
    /// like offline_slug / test_signal / countdown_slate.
    /// </summary>
    private static readonly HashSet<string> HierarchicalGlobalClasses = new(StringComparer.Ordinal)
    {
        "countdown_slate",
        "test_signal",
        "offline_slug",
    };

    /// <summary>
    /// Class names that name a localised (crop-only) RGB-defect event –
    /// i.e. an event that only exists INSIDE a sub-region of the frame.
    /// These rules CAN only fire on a tile and the per-tile vote is the
    /// only path they're allowed to use.  An artifact in the top-right
    /// corner shouldn't be masked by the full frame's normal-class
    /// classification – the tile vote catches it independently and
    /// promotes it to artifact.
    /// </summary>
    private static readonly HashSet<string> HierarchicalLocalisedClasses = new(StringComparer.Ordinal)
    {
        "artifact",
    };

    /// <summary>
    /// The order of the stages sets priority. A confident full-frame global class wins over
    /// everything, then the best confident localised tile, then any confident full-frame read, then
    /// max-confidence. Moving stage 2 ahead of stage 1 would let tile fragments mask a slate.
    /// </summary>
    private static TiledFrameResult AggregateHierarchical(
        IReadOnlyList<TileResult> tiles, float threshold)
    {
        // STAGE 1: global full-frame pre-pass.
        //
        // Find the full-frame tile (there is exactly one per plan per
        // TilingPlanner.PlanTiles).  If its class is in the global
        // list (countdown_slate / test_signal / offline_slug) AND
        // its confidence clears the threshold, return it
        // immediately – no per-tile voting.  These classes are
        // full-frame by definition (you can't have an offline_slug
        // tile inside a frame) so the per-tile path can't be allowed
        // to mask them with whatever fragments happen to fire on a
        // few crops.
        TileResult? fullFrame = null;
        // Only the first full-frame tile is used. If its crop failed there is none, and stages 1
        // and 3 are skipped.
        for (int i = 0; i < tiles.Count; i++)
            if (tiles[i].IsFullFrame) { fullFrame = tiles[i]; break; }

        if (fullFrame is not null
            && HierarchicalGlobalClasses.Contains(fullFrame.ClassName)
            && fullFrame.Confidence >= threshold)
        {
            return new TiledFrameResult(
                ClassName: fullFrame.ClassName,
                Confidence: fullFrame.Confidence,
                AllScores: fullFrame.AllScores,
                PerTile: tiles,
                WinnerTileIndex: fullFrame.TileIndex);
        }

        // STAGE 2: per-tile localised vote.
        //
        // Pick the most-confident sub-tile whose winning class is in
        // the localised list (artifact, etc.).  This lets an artifact
        // in the top-right corner WIN over normal-class dominance on
        // the other tiles – the eventual purpose of the hierarchical
        // aggregator.
        TileResult? bestLocal = null;
        for (int i = 0; i < tiles.Count; i++)
        {
            var tr = tiles[i];
            // The full-frame tile is left out of the localised vote, so "artifact" read on the
            // whole frame can only win in stage 3.
            if (tr.IsFullFrame) continue;                           // not in vote
            if (!HierarchicalLocalisedClasses.Contains(tr.ClassName)) continue; // not localised
            if (tr.Confidence < threshold) continue;                // below floor
            // The strict greater-than keeps the earliest tile when confidences tie.
            if (bestLocal is null || tr.Confidence > bestLocal.Confidence) bestLocal = tr;
        }
        if (bestLocal is not null)
        {
            return new TiledFrameResult(
                ClassName: bestLocal.ClassName,
                Confidence: bestLocal.Confidence,
                AllScores: bestLocal.AllScores,
                PerTile: tiles,
                WinnerTileIndex: bestLocal.TileIndex);
        }

        // STAGE 3: even a non-localised event should fire when the
        // per-tile vote produced nothing AND the full-frame has a
        // confident read – e.g. a class that isn't in either list.
        if (fullFrame is not null && fullFrame.Confidence >= threshold)
        {
            return new TiledFrameResult(
                ClassName: fullFrame.ClassName,
                Confidence: fullFrame.Confidence,
                AllScores: fullFrame.AllScores,
                PerTile: tiles,
                WinnerTileIndex: fullFrame.TileIndex);
        }

        // STAGE 4: everything below floor → fall through to max-confidence
        // aggregation.  This is the safe default when no tile (and no
        // full-frame global event) produces a confident read – MaxConfidence
        // then returns "normal" for a below-threshold best tile.
        return AggregateMaxConfidence(tiles, threshold);
    }

    private static TiledFrameResult AggregateMaxConfidence(
        IReadOnlyList<TileResult> tiles, float threshold)
    {
        // Needs at least one tile; an empty list throws here. On a tie the earlier tile wins
        // because of the strict greater-than.
        var best = tiles[0];
        for (int i = 1; i < tiles.Count; i++)
            if (tiles[i].Confidence > best.Confidence) best = tiles[i];

        // If the best tile is itself below threshold the frame is reported
        // as "normal".  Keep the per-tile scores so diagnostics still see
        // the model's belief.
        if (best.Confidence < threshold)
            return new TiledFrameResult("normal", 0f, best.AllScores, tiles,
                                        WinnerTileIndex: null);

        return new TiledFrameResult(
            ClassName: best.ClassName,
            Confidence: best.Confidence,
            AllScores: best.AllScores,
            PerTile: tiles,
            WinnerTileIndex: best.TileIndex);
    }

    private static TiledFrameResult AggregateMajorityVote(
        IReadOnlyList<TileResult> tiles, float threshold)
    {
        // Count votes for each class, but only from tiles whose own winning
        // confidence clears the threshold – a faint loss in a deep-black
        // corner tile should not outvote a confident read on a sub-region.
        var confident = new List<TileResult>(tiles.Count);
        foreach (var t in tiles) if (t.Confidence >= threshold) confident.Add(t);
        // When no tile clears the threshold, max-confidence is used, which then reports "normal".
        if (confident.Count == 0)
            return AggregateMaxConfidence(tiles, threshold); // safe fall-through

        // Group → (count desc, then summed confidence desc as the tiebreaker) →
        // pick the dominant class.  This rule favours the class that more
        // tiles agree on; when two classes have equal counts the higher
        // summed (and therefore average) confidence wins.
        var grouped = confident
            .GroupBy(t => t.ClassName)
            .Select(g => new
            {
                ClassName = g.Key,
                Count     = g.Count(),
                SumConf   = g.Sum(t => (double)t.Confidence),
                TopTile   = g.OrderByDescending(t => t.Confidence).First(),
            })
            .OrderByDescending(x => x.Count)
            .ThenByDescending(x => x.SumConf)
            .ToList();

        var winner = grouped[0];
        // Confidence is the mean over the winning class's confident tiles, for example reads of
        // 0.9, 0.7 and 0.8 give 0.8. The scores and winner index come from the single most
        // confident tile in that class.
        float avgConf = (float)(winner.SumConf / winner.Count);
        return new TiledFrameResult(
            ClassName: winner.ClassName,
            Confidence: avgConf,
            AllScores: winner.TopTile.AllScores,
            PerTile: tiles,
            WinnerTileIndex: winner.TopTile.TileIndex);
    }

    /// <summary>
    /// Copy a W×H rectangle out of <paramref name="source"/> starting at
    /// (x, y).  Result is a tightly packed 4-byte-per-pixel buffer with row
    /// stride = W×4.
    /// </summary>
    private static RaldenixImage CropCopy(in RaldenixImage source, int x, int y, int w, int h)
    {
        // Any rectangle that is empty or reaches outside the source throws. ClassifyTiled catches
        // this per tile and skips the tile.
        if (w <= 0 || h <= 0 || x < 0 || y < 0 || x + w > source.Width || y + h > source.Height)
            throw new ArgumentOutOfRangeException(nameof(source),
                $"crop {x},{y},{w}x{h} outside {source.Width}x{source.Height}");

        // This assumes 4 bytes per pixel in the source, so the slice offset x*4 and the row length
        // w*4 are in bytes. Example: w=320, h=180 gives 1280-byte rows and a 230400-byte buffer.
        int rowBytes = w * 4;
        var dst      = new byte[rowBytes * h];
        for (int row = 0; row < h; row++)
        {
            var srcRow = source.RowSpan(y + row);
            // Copying row by row drops the source stride padding, so the result is tightly packed
            // whatever the source's stride is.
            srcRow.Slice(x * 4, rowBytes).CopyTo(dst.AsSpan(row * rowBytes, rowBytes));
        }
        return new RaldenixImage(w, h, dst);
    }

    // ── helpers ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Write a single per-frame classification record as JSONL to the
    /// open debug-log writer.  The shape is intentionally flat and
    /// human-readable rather than a structured event – this is an
    /// offline diagnostic, not telemetry.
    /// Record layout:
    /// <code>
    /// {"frameMs":N,"tc":"HH:MM:SS:FF","smClass":"X","smConf":C,
    ///  "rawTop":"Y","rawConf":C2,"all":{"class1":p1,...}}
    /// </code>
    /// Float formatting is culture-invariant and uses up to 6 decimal
    /// places so the log is stable across re-runs.
    /// </summary>
    private static void WriteVerboseClassificationLine(
        StreamWriter w, long posMs, string tc, ClassificationResult result)
    {
        var inv = CultureInfo.InvariantCulture;
        var sb  = new StringBuilder(256);
        sb.Append('{');
        sb.Append("\"frameMs\":").Append(posMs).Append(',');
        sb.Append("\"tc\":\"").Append(tc).Append("\",");
        sb.Append("\"smClass\":\"").Append(EscapeJsonString(result.ClassName)).Append("\",");
        // The invariant culture keeps '.' as the decimal separator. A comma-decimal locale would
        // otherwise write invalid JSON numbers.
        sb.Append("\"smConf\":").Append(result.Confidence.ToString("0.######", inv)).Append(',');

        // Top-1 raw model output (before the confidence-threshold dispatch).
        // AllScores is indexed by ClassNames.NameOf, which mirrors the
        // model output column order.  argmax gives the raw top-1.
        int rawTopIdx = 0;
        float rawTopConf = 0f;
        // With null or empty scores, rawTop falls back to index 0 with confidence 0, so the record
        // is always written in full.
        if (result.AllScores is { Length: > 0 } all)
        {
            rawTopConf = all[0];
            for (int k = 1; k < all.Length; k++)
                if (all[k] > rawTopConf) { rawTopConf = all[k]; rawTopIdx = k; }
        }
        // rawTop can differ from smClass after a threshold override to "normal", which is what
        // makes this field useful.
        sb.Append("\"rawTop\":\"").Append(EscapeJsonString(ClassNames.NameOf(rawTopIdx))).Append("\",");
        sb.Append("\"rawConf\":").Append(rawTopConf.ToString("0.######", inv)).Append(',');

        sb.Append("\"all\":{");
        // Null scores give an empty "all" object instead of leaving the field out.
        if (result.AllScores is { } scores)
        {
            for (int k = 0; k < scores.Length; k++)
            {
                if (k > 0) sb.Append(',');
                sb.Append('"').Append(EscapeJsonString(ClassNames.NameOf(k))).Append("\":");
                sb.Append(scores[k].ToString("0.######", inv));
            }
        }
        sb.Append("}}");

        w.WriteLine(sb.ToString());
    }

    /// <summary>Minimal JSON string escaper – class names are fixed ASCII
    /// snake_case, but guard against future-renaming with a safe subset.</summary>
    private static string EscapeJsonString(string s)
    {
        // A null name becomes an empty string so the record stays valid JSON.
        if (s is null) return string.Empty;
        // Fast path – class names are [a-z_]+, no escaping needed.
        if (s.IndexOfAny(new[] { '\\', '"' }) < 0) return s;
        // Only backslash and quote are escaped. Backslashes are replaced first, so the backslashes
        // added for quotes are not doubled.
        return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    private sealed record PendingFrame(
        int FrameIndex,
        long PosMs,
        string Tc,
        double LatestMad,
        int LatestBlankingMaxDev,
        RaldenixImage? ClassifyImage);

    private sealed record ActiveRun(
        string ClassName,
        long StartMs,
        int StartIndex,
        string StartTimecode,
        float PeakConf,
        long PeakMs,
        TileBox? PeakTileBox,
        double ConfSum,
        int FrameCount);

    private sealed partial record CompletedRun(
        string ClassName,
        long StartMs,
        long EndMs,
        int StartIndex,
        int EndIndex,
        string StartTimecode,
        string EndTimecode,
        float PeakConf,
        long PeakMs,
        TileBox? PeakTileBox,
        float AvgConf,
        int FrameCount);
}
