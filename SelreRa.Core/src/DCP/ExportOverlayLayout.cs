using System;
using System.Collections.Generic;
using System.Linq;

namespace SelreRa.Core.DCP;

/// <summary>Export overlay layout checking and repair</summary>
public static class ExportOverlayLayout
{
    /// <summary>
    /// Magnet radius in percent of the frame: a release whose centre lies within this
    /// distance of the snapped anchor's own footprint keeps that anchor with no offset.
    /// </summary>
    public const int MagnetPct = 3;

    /// <summary>Position in <see cref="Priority"/>; unlisted sources rank last</summary>
    internal static int Rank(BurnInSource s) {
        // An unlisted source gets Priority.Length, one past the last listed rank.
        var i = Array.IndexOf(Priority, s);
        return i >= 0 ? i : Priority.Length;
    }

    // ---------- detection ----------

    /// <summary>The pairs of sources whose footprints overlap</summary>
    public static IReadOnlyList<(BurnInSource A, BurnInSource B)> Pairs(
        IReadOnlyList<BurnIn> burns, BurnInContext ctx, int frameIndex, int width, int height) {
        var r = new List<(BurnInSource, BurnInSource)>();
        // Fewer than two overlays cannot overlap, so the compositor is not run.
        if (burns.Count < 2) return r;
        IReadOnlyList<(BurnInSource Source, float x0, float y0, float x1, float y1)> fp
            = new BurnInCompositor(burns, ctx).Footprints(frameIndex, width, height);
        for (var i = 0; i < fp.Count; i++)
            for (var j = i + 1; j < fp.Count; j++) {
                // an overlap of 2 px or less in either direction does not count
                float w = Math.Min(fp[i].x1, fp[j].x1) - Math.Max(fp[i].x0, fp[j].x0);
                float h = Math.Min(fp[i].y1, fp[j].y1) - Math.Max(fp[i].y0, fp[j].y0);
                // Both the width and the height of the intersection must exceed 2 px. Touching or
                // barely grazing boxes are not reported.
                if (w > 2f && h > 2f) r.Add((fp[i].Source, fp[j].Source));
            }
        return r;
    }

    /// <summary>"Timecode and Watermark overlap"</summary>
    static string Sentence(IReadOnlyList<(BurnInSource, BurnInSource)> pairs) =>
        string.Join("; ", pairs.Select(p => ExportPreview.SourceName(p.Item1) + " and "
            + ExportPreview.SourceName(p.Item2))) + (pairs.Count == 1 ? " overlap" : " overlap");

    /// <summary>
    /// The overlap warning for all recipients, or empty when every layout is clean. When
    /// there is one recipient, or every recipient shows the same overlaps, one sentence is
    /// given; otherwise each affected recipient is named.
    /// </summary>
    public static string Note(IReadOnlyList<string> recipients,
        Func<string, IReadOnlyList<BurnIn>> burnsFor,
        BurnInContext ctx, int frameIndex, int width, int height)
    {
        // With no recipients the layout is still checked once, under an empty name.
        var names = recipients.Count == 0 ? new[] { "" } : recipients.ToArray();
        var found = names
            .Select(r => (Recipient: r, Pairs: Pairs(burnsFor(r), ctx, frameIndex, width, height)))
            .Where(x => x.Pairs.Count > 0)
            .ToList();
        if (found.Count == 0) return "";
        var tail = ": move one so both can be read.";
        // && binds tighter than ||. One sentence is used for a single recipient, or when every
        // recipient overlaps and all give the same sentence.
        if (names.Length == 1 || found.Count == names.Length
            && found.All(x => Sentence(x.Pairs) == Sentence(found[0].Pairs)))
            return Sentence(found[0].Pairs) + tail;
        // If only some recipients overlap, each is named even when their overlaps are identical.
        return string.Join(" ", found.Select(x => "For " + x.Recipient + ": " + Sentence(x.Pairs) + "."))
            + " Move one so both can be read.";
    }

    /// <summary>
    /// The recipient with the longest watermark text, the first one on a tie; empty when
    /// there are no recipients.
    /// </summary>
    public static string WidestRecipient(
        IReadOnlyList<string> recipients,
        Func<string, IReadOnlyList<BurnIn>> burnsFor) =>
        recipients.Count == 0
            ? ""
            : recipients.OrderByDescending(r =>
                burnsFor(r).Where(b => b.Source == BurnInSource.Watermark)
                    .Select(b => b.Text?.Length ?? 0).DefaultIfEmpty(0).Max())
                .First();

    /// <summary>
    /// Repeatedly moves or shrinks the lowest-priority overlay involved in an overlap until
    /// the recipient's layout is clean. <c>null</c> when the layout was already clean or no
    /// change clears it within eight steps. <paramref name="burnsWith"/> rebuilds the
    /// recipient's overlays for the style under test.
    /// </summary>
    public static OverlayFix? Resolve(OverlayStyles start, string recipient,
        Func<OverlayStyles, string, IReadOnlyList<BurnIn>> burnsWith,
        BurnInContext ctx, int frameIndex, int width, int height)
    {
        IReadOnlyList<(BurnInSource, BurnInSource)> Pairs(OverlayStyles s) =>
            ExportOverlayLayout.Pairs(burnsWith(s, recipient), ctx, frameIndex, width, height);
        var cur = start;
        var applied = new List<string>();
        // Eight steps at most, each changing one overlay. The check after the loop covers a layout
        // cleared by the eighth step.
        for (var iter = 0; iter < 8; iter++) {
            var pairs = Pairs(cur);
            // null, not an empty fix, when nothing had to change.
            if (pairs.Count == 0) return applied.Count == 0 ? null : new OverlayFix(cur, applied);
            // The highest rank is the least important source. Sources missing from Priority rank
            // past all listed ones and are moved first.
            var target = pairs.SelectMany(p => new[] { p.Item1, p.Item2 }).OrderByDescending(Rank).First();
            int count(OverlayStyles s) =>
                Pairs(s).Count(p => p.Item1 == target || p.Item2 == target);
            // Only the target's overlaps are counted. A change that clears the target but leaves
            // other pairs is accepted, and the next pass picks a new target.
            var next = TryMove(cur, target, count, out var what);
            // An overlay that overlaps something in every position has nowhere to go.
            if (next == null) return null;
            cur = next;
            applied.Add(what);
        }
        return Pairs(cur).Count == 0 ? new OverlayFix(cur, applied) : null;
    }

    /// <summary>The default anchor of a source</summary>
    internal static BurnInAnchor HomeOf(BurnInSource s) => s switch {
        BurnInSource.Identity  => OverlayStyles.Default.Identity.Anchor,
        BurnInSource.Timecode  => OverlayStyles.Default.Timecode.Anchor,
        BurnInSource.Watermark => OverlayStyles.Default.Watermark.Anchor,
        _ => OverlayStyles.Default.Provenance.Anchor,
    };

    static OverlayStyle Of(OverlayStyles s, BurnInSource src) => src switch {
        BurnInSource.Identity => s.Identity, BurnInSource.Timecode => s.Timecode,
        BurnInSource.Watermark => s.Watermark, _ => s.Provenance };

    static OverlayStyles With(OverlayStyles s, BurnInSource src, OverlayStyle v) => src switch {
        BurnInSource.Identity  => s with { Identity = v },
        BurnInSource.Timecode  => s with { Timecode = v },
        BurnInSource.Watermark => s with { Watermark = v },
        _ => s with { Provenance = v } };

    /// <summary>
    /// The other fixed anchors, nearest first: a change of row weighs more than a change of
    /// column, and on a tie the automatic bars come after the explicit anchors.
    /// </summary>
    internal static IEnumerable<BurnInAnchor> Nearest(BurnInAnchor from)
    {
        var (r, c) = Cell(from);
        return Enum.GetValues<BurnInAnchor>()
            .Where(a => a != from && a != BurnInAnchor.Auto)
            .OrderBy(a => Math.Abs(Cell(a).r - r) * 10 + Math.Abs(Cell(a).c - c))
            .ThenBy(a => a is BurnInAnchor.AutoBarTop or BurnInAnchor.AutoBarBottom ? 1 : 0);
    }

    /// <summary>
    /// Tries to clear the target's overlaps: at full size on the nearest other anchors, then
    /// at smaller sizes (never below 12) on its own anchor and then the nearest ones. Moving
    /// to another anchor drops the offset. <paramref name="what"/> describes the change made.
    /// </summary>
    static OverlayStyles? TryMove(OverlayStyles cur, BurnInSource target,
        Func<OverlayStyles, int> overlapsOfTarget, out string what)
    {
        var ty = Of(cur, target);
        var name = ExportPreview.SourceName(target);
        what = "";
        foreach (var scale in new[] { 1.0, 0.85, 0.7, 0.6 }) {
            // Sizes are rounded, then raised to 12. Example: 16 * 0.7 = 11.2 gives 11, which is
            // raised to 12. 20 * 0.6 gives exactly 12.
            int size = Math.Max(12, (int)Math.Round(ty.Size * scale));
            // A reduction that the 12-point floor cancels adds nothing new to try.
            if (scale < 1.0 && size >= ty.Size) continue;
            // An Auto anchor is never relocated; only its size is tried. That means no step exists
            // at scale 1.0, which the skip below removes.
            IEnumerable<BurnInAnchor> anchors = ty.Anchor != BurnInAnchor.Auto
                ? new[] { ty.Anchor }.Concat(Nearest(ty.Anchor))
                : new[] { ty.Anchor };
            foreach (var a in anchors) {
                // Same anchor at the same size is the layout that already overlaps.
                if (scale == 1.0 && a == ty.Anchor) continue;
                // Moving to another anchor clears the offset because a percentage offset is only
                // meaningful for the anchor it was fitted to.
                var next = With(cur, target, a == ty.Anchor
                    ? ty with { Size = size }
                    : ty with { Anchor = a, Size = size,
                                OffsetXPct = 0, OffsetYPct = 0 });
                // Only the target's own overlaps count.
                if (overlapsOfTarget(next) == 0) {
                    // The edge name is looked up by the anchor's numeric value, so PositionNames
                    // must follow the enum order.
                    var edge = OverlayStyle.PositionNames[(int)a];
                    what = a == ty.Anchor
                        ? $"Make {name} smaller ({ty.Size} to {size})"
                        : $"Move {name} to {edge}"
                        + (size < ty.Size ? $" and make it smaller ({ty.Size} to {size})" : "");
                    return next;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Which source is under a preview point, within <paramref name="slop"/> pixels; the
    /// last-drawn footprint wins.
    /// </summary>
    public static BurnInSource? HitTest(IReadOnlyList<BurnIn> burns, BurnInContext ctx,
        int frameIndex, int width, int height, double x, double y, double slop = 4)
    {
        if (burns.Count == 0) return null;
        IReadOnlyList<(BurnInSource Source, float x0, float y0, float x1, float y1)> fp =
            new BurnInCompositor(burns, ctx).Footprints(frameIndex, width, height);
        // Walk from the topmost footprint down.
        for (var i = fp.Count - 1; i >= 0; i--) {
            var q = fp[i];
            // The slop widens every footprint on all sides, so a point in a gap narrower than
            // twice the slop hits the later-drawn one.
            if (x >= q.x0 - slop && x <= q.x1 + slop && y >= q.y0 - slop && y <= q.y1 + slop)
                return q.Source;
        }
        return null;
    }

    /// <summary>
    /// Where one source sits in the frame, in absolute pixels, as laid out by the compositor;
    /// <c>null</c> when the source is not drawn.
    /// </summary>
    public static (float X0, float Y0, float X1, float Y1)? Area(
        IReadOnlyList<BurnIn> burns, BurnInContext ctx, int frameIndex, int width, int height,
        BurnInSource source)
    {
        foreach (var (s, x0, y0, x1, y1) in new BurnInCompositor(burns, ctx)
            .Footprints(frameIndex, width, height))
            if (s == source) return (x0, y0, x1, y1);
        return null;
    }

    /// <summary>
    /// The fixed anchor whose footprint centre lies nearest the cursor, with that footprint.
    /// Among candidates within half a pixel of the best, <paramref name="current"/> wins,
    /// then any explicit anchor over an automatic bar. <paramref name="contextFor"/> rebuilds
    /// the context for a changed set of overlays.
    /// </summary>
    public static (BurnInAnchor Anchor, float X0, float Y0, float X1, float Y1) Snap(
        IReadOnlyList<BurnIn> burns, BurnInContext ctx, int frameIndex, int width, int height,
        BurnInSource source, double cx, double cy, BurnInAnchor? current = null,
        Func<IReadOnlyList<BurnIn>, BurnInContext>? contextFor = null)
    {
        // Every anchor's footprint with no offset, measured by the compositor.
        var cand = new List<(BurnInAnchor a, float x0, float y0, float x1, float y1, double d)>();
        foreach (var a in Enum.GetValues<BurnInAnchor>())
            if (a != BurnInAnchor.Auto) {
                var moved = burns.Select(b => b.Source != source
                    ? b : b with { Anchor = a, OffsetX = 0, OffsetY = 0 }).ToList();
                // Each candidate anchor gets its own context, since moving an overlay can change
                // the bands and so every other footprint.
                var at = Area(moved, contextFor?.Invoke(moved) ?? ctx,
                    frameIndex, width, height, source);
                if (at is { } f) {
                    var dx = (f.X0 + f.X1) / 2f - cx;
                    var dy = (f.Y0 + f.Y1) / 2f - cy;
                    cand.Add((a, f.X0, f.Y0, f.X1, f.Y1, Math.Sqrt(dx * dx + dy * dy)));
                }
            }
        // With no drawable anchor the result is all defaults, which Move treats as a footprint at
        // the origin.
        if (cand.Count == 0) return default;
        var best = cand.Min(c => c.d);
        // Candidates within half a pixel of the best count as a tie. Among these the current
        // anchor wins, then an explicit anchor, then the first in enum order.
        var near = cand.Where(c => c.d <= best + .5).ToList();
        (BurnInAnchor a, float x0, float y0, float x1, float y1, double d) none = default;
        var pick = near.FirstOrDefault(c => current is { } cur && c.a == cur);
        if (pick == none)
            pick = near.FirstOrDefault(c => !(c.a is BurnInAnchor.AutoBarTop or BurnInAnchor.AutoBarBottom));
        if (pick == none) pick = near[0];
        return (pick.a, pick.x0, pick.y0, pick.x1, pick.y1);
    }

    /// <summary>
    /// The whole drag: the anchor the overlay settles on, the percentage offset that puts its
    /// centre at the release point (fitted into the readable band), and the resulting
    /// footprint. A release within <see cref="MagnetPct"/> of the snapped anchor's footprint
    /// keeps that anchor with no offset. Otherwise <paramref name="current"/>, when set and
    /// not Auto, is kept as the anchor.
    /// </summary>
    public static (BurnInAnchor Anchor, int X, int Y, float X0, float Y0, float X1, float Y1) Move(
        IReadOnlyList<BurnIn> burns, BurnInContext ctx, int frameIndex, int width, int height,
        BurnInSource source, double cx, double cy, BurnInAnchor? current = null,
        Func<IReadOnlyList<BurnIn>, BurnInContext>? contextFor = null)
    {
        // Width or height 0 is treated as 1 so the percentages never divide by zero.
        double pw = Math.Max(1, width), ph = Math.Max(1, height);
        var s = Snap(burns, ctx, frameIndex, width, height, source, cx, cy, current, contextFor);
        // The magnet is tested per axis as a percent of that axis, so it is a box and not a
        // circle. At 1920 by 1080, 3 percent is 57.6 px across and 32.4 px down.
        double preDx = Math.Abs(cx - (s.X0 + s.X1) / 2) / pw * 100;
        double preDy = Math.Abs(cy - (s.Y0 + s.Y1) / 2) / ph * 100;
        // Inside the magnet: the snapped anchor as it stands, no offset.
        if (preDx <= MagnetPct && preDy <= MagnetPct)
            return (s.Anchor, 0, 0, s.X0, s.Y0, s.X1, s.Y1);
        // Outside the magnet an explicit current anchor is kept even if another anchor snapped
        // nearer, so dragging adjusts the offset instead of jumping anchors.
        var anchor = current is { } c && c != BurnInAnchor.Auto ? c : s.Anchor;
        // The offset is measured from the footprint at the chosen anchor with no offset.
        var shifted = new BurnIn[burns.Count];
        for (var i = 0; i < burns.Count; i++) {
            shifted[i] = burns[i].Source == source
                ? burns[i] with { Anchor = anchor, OffsetX = 0, OffsetY = 0 } : burns[i];
        }
        var fz = Area(shifted, contextFor?.Invoke(shifted) ?? ctx, frameIndex, width, height, source);
        // If the source is not drawn at the chosen anchor, the snapped footprint stands in so an
        // offset can still be worked out.
        var f = fz ?? (s.X0, s.Y0, s.X1, s.Y1);
        // The offset is the distance from the unoffset footprint centre to the release point, in
        // whole percent of the frame. Example: a centre at x 960, a release at 1152 and width 1920
        // give 10.
        int ox = (int)Math.Round((cx - (f.X0 + f.X1) / 2) / pw * 100);
        int oy = (int)Math.Round((cy - (f.Y0 + f.Y1) / 2) / ph * 100);
        // Fit against the readable band, which extends below the frame by the extra rows.
        var bp = FitOffset(f, width, height, ExtraRowsOf(contextFor?.Invoke(shifted) ?? ctx),
            ox, oy);
        var burnsWith = burns.Select(b => b.Source == source
            ? b with { Anchor = anchor, OffsetX = bp.X / 100.0, OffsetY = bp.Y / 100.0 } : b)
            .ToList();
        var g = Area(burnsWith, contextFor?.Invoke(burnsWith) ?? ctx, frameIndex, width, height, source);
        var r = g ?? (f.X0, f.Y0, f.X1, f.Y1);
        return (anchor, bp.X, bp.Y, r.X0, r.Y0, r.X1, r.Y1);
    }

    /// <summary>How many rows the burn-in bands add above and below the frame</summary>
    static int ExtraRowsOf(BurnInContext c) =>
        Math.Max(0, c.BandTop) + Math.Max(0, c.BandBottom);

    /// <summary>
    /// Clamp percentage offsets so the rectangle stays fully inside the readable band
    /// (the frame plus <paramref name="extraRows"/> below it).
    /// </summary>
    public static (int X, int Y) FitOffset((float X0, float Y0, float X1, float Y1) at,
        int width, int height, int extraRows, int ox, int oy)
    {
        double pw = Math.Max(1, width), ph = Math.Max(1, height);
        // Both the top and bottom band rows are added below the frame, because the band is
        // measured from the frame top down. Vertical limits are still percentages of the frame
        // height alone.
        double by1 = height + Math.Max(0, extraRows);   // readable band's lower bound
        // Each limit is rounded down so the clamped offset never pushes an edge past the band. The
        // 1e-9 keeps an exact whole percent from dropping one because of float error. Example:
        // width 1920 and X1 1728 gives (192 / 1920) * 100 = 10, so right is 10 and not 9.
        int right = (int)Math.Floor((pw - at.X1) / pw * 100 + 1e-9);
        int left = (int)Math.Floor(at.X0 / pw * 100 + 1e-9);
        int down = (int)Math.Floor((by1 - at.Y1) / ph * 100 + 1e-9);
        int up = (int)Math.Floor(at.Y0 / ph * 100 + 1e-9);
        // A rectangle that already pokes past an edge gets a negative limit there. The Math.Max(0,
        // …) turns that into 0 so the clamp range stays valid and the offset can only move it
        // inward.
        return (Math.Clamp(ox, -Math.Max(0, left), Math.Max(0, right)),
                Math.Clamp(oy, -Math.Max(0, up), Math.Max(0, down)));
    }

    public static (int X, int Y) FitOffset(IReadOnlyList<BurnIn> burns, BurnInContext ctx,
        int frameIndex, int width, int height, BurnInSource source, BurnInAnchor anchor, int ox, int oy)
    {
        var f = Area(burns.Select(b => b.Source == source
            ? b with { Anchor = anchor, OffsetX = 0, OffsetY = 0 } : b).ToList(),
            ctx, frameIndex, width, height, source);
        // If the source is not drawn, the offsets are returned unclamped.
        if (f is not { } r) return (ox, oy);
        return FitOffset(r, width, height, ExtraRowsOf(ctx), ox, oy);
    }

    // Sources in order of importance; the last one involved in an overlap is moved first.
    static readonly BurnInSource[] Priority = { BurnInSource.Timecode, BurnInSource.Identity, BurnInSource.Watermark, BurnInSource.Diagnostic };

    static (int r, int c) Cell(BurnInAnchor a) => a switch {
        BurnInAnchor.AutoBarTop                     => (0, 1),
        BurnInAnchor.TopLeft                        => (0, 0),
        BurnInAnchor.TopCenter                      => (0, 1),
        BurnInAnchor.TopRight                       => (0, 2),
        BurnInAnchor.AutoBarBottom                  => (1, 1),
        BurnInAnchor.BottomLeft                     => (1, 0),
        BurnInAnchor.BottomCenter                   => (1, 1),
        _ /* BottomRight */                         => (1, 2),
    };
}
