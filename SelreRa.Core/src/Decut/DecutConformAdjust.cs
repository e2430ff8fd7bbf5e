using System.Collections.Generic;
using System.Linq;

namespace SelreRa.Core.Decut;

/// <summary>
/// Recording a confirmed locate onto a match decision. Transport frames
/// live in the locate's decoder and move under the matcher in between;
/// the window, which belongs to the shot row, arrives here as render
/// frames and is closed against the plan's current rows so it lands where
/// the numbers tell the truth. The option written is the pair the loupe
/// showed — source clip, marks as displayed, speed, framing, and the fine
/// figure of every gazed source candidate measured over the window.
/// Rulings on the row — the Use and a hold's trim — are not adjustments,
/// and they ride the rows this is applied to.
/// </summary>
public static class DecutConformAdjust
{
    /// <summary>Lineage before its four states — an old sidecar's sentinel names the file's own day.</summary>
    public static int OriginOf(ConformShot s) => s.Origin < 0 ? s.RenderStart : s.Origin;

    /// <summary>
    /// Records a locate against the rows it now offers. Rows before the
    /// matcher ran carry no origins — the first add names the file's own
    /// day, where every s0 is true. An adjustment that leaves the plan is
    /// reported, never forced onto the wrong span.
    /// </summary>
    public static ConformPlan Apply(ConformPlan plan, IReadOnlyList<ConformAdjustment> adjustments,
        ConformMeasure? measure, out IReadOnlyList<ConformAdjustment> dropped, int minGapFrames = 6)
    {
        // Legacy rows with a negative origin take their render start, so every row has a stable
        // identity before any adjustment looks it up.
        var shots = plan.Shots.Select(s => s with { Origin = OriginOf(s) }).ToList();
        var drop = new List<ConformAdjustment>();
        foreach (var a in adjustments)
        {
            int row = shots.FindIndex(s => s.Origin == a.Origin);
            // Adjustments whose origin matches no row, whose span is reversed or negative, or
            // which reach past the last render frame are reported in dropped and change nothing.
            if (row < 0 || a.RenderEnd < a.RenderStart || a.RenderStart < 0 ||
                a.RenderEnd >= plan.RenderFrames) { drop.Add(a); continue; }
            var s = shots[row];
            // Manual options are discarded. The rest are re-based to the new window start and
            // length so their source marks still line up with the render.
            var carried = s.Options.Where(o => !o.Manual)
                .Select(o => Shift(o, a.RenderStart - s.RenderStart) with { Frames = a.RenderEnd - a.RenderStart + 1 }).ToList();
            int frames = a.RenderEnd - a.RenderStart + 1;
            var top = new ConformOption(a.SourceId, a.SourceStartFrame, frames, 0, 1,
                s.Options.FirstOrDefault(o => o.SourceId == a.SourceId)?.InProject ?? false,
                s.Options.FirstOrDefault(o => o.SourceId == a.SourceId)?.RootRank ?? 0, false, null,
                ConformLineage.Unknown, null, a.Speed, a.SourceFps, a.Framing, true)
            { FineBits = measure?.FineBits(a.SourceId, a.Framing, a.SourceStartFrame, a.Speed, a.RenderStart, frames) };
            // A box from the locate marks the option as found in the picture.
            top = a.Box is { } b ? top with { Box = b, Found = ConformFound.Picture } : top;
            shots[row] = s with { RenderStart = a.RenderStart, RenderEnd = a.RenderEnd,
                Options = new[] { top }.Concat(carried).ToList() };
            for (int i = 0; i < shots.Count; i++) if (i != row)
            {
                var n = shots[i];
                if (n.RenderEnd < a.RenderStart || n.RenderStart > a.RenderEnd) continue;
                int ns = n.RenderStart, ne = n.RenderEnd;
                // An overlapped neighbour keeps only its side outside the window: one starting
                // earlier is cut to end just before it, otherwise it starts just after. A
                // neighbour spanning the whole window keeps only its leading part.
                if (n.RenderStart < a.RenderStart) ne = a.RenderStart - 1; else ns = a.RenderEnd + 1;
                shots[i] = ne >= ns
                    ? n with { RenderStart = ns, RenderEnd = ne,
                        Options = n.Options.Select(o => Shift(o, ns - n.RenderStart) with { Frames = ne - ns + 1 }).ToList() }
                    : n with { RenderEnd = -1 };
            }
            shots = shots.Where(x => x.RenderEnd >= 0).ToList();
        }
        dropped = drop;
        // Rows are re-sorted only after all adjustments, then gaps are recomputed from the final
        // rows.
        shots = shots.OrderBy(s => s.RenderStart).ToList();
        return plan with { Shots = shots, Gaps = DecutConform.GapsFor(plan.RenderFrames, shots, minGapFrames) };
    }

    /// <summary>
    /// Converts a render-frame offset into source frames for the option's speed. Negative offsets
    /// are mirrored so rounding is symmetric around zero.
    /// </summary>
    private static ConformOption Shift(ConformOption o, int renderFrames) =>
        renderFrames == 0 ? o
            : o with { SourceStartFrame = o.SourceStartFrame + (renderFrames >= 0
                ? DecutConformVariants.SourceFrames(o, renderFrames)
                : -DecutConformVariants.SourceFrames(o, -renderFrames)) };
}
