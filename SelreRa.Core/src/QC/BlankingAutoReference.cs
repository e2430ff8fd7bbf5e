using SelreRa.Core.Imaging;

namespace SelreRa.Core.QC;

/// <summary>
/// Names a single frame as the blanking reference, from its own picture
/// (THE BLANKING EDGE, READ FROM THE PICTURE — experiments/invisible-bars/
/// EXPERIMENT-005 §0-§1).
///
/// <para>Until now the reference defaulted to the container's Picture AR, which
/// some upstream writers set internally and so never saw bars the video
/// carried. The bars are visible to an eye, so the decoded frame carries them;
/// measuring the edge from the frame the viewer is actually looking at is the
/// contract, with the container value kept only as the import default the
/// viewer can override.</para>
/// </summary>
public static class BlankingAutoReference
{
    public static AutoReference FromFrame(in RaldenixImage frame)
    {
        // Returns null when the frame cannot be read; that case is reported separately from an
        // all-black frame.
        var counts = BlankingSnap.BuildCounts(frame, 16, 16);
        if (counts == null)
            return new AutoReference(false, false, default,
                "The frame could not be read.");

        // The 8 passed here is a detection parameter of BlankingSnap; the edges come back as
        // inclusive row and column indices of the picture, or null where none is found.
        var (t, b, l, r) = BlankingSnap.DetectEdges(counts, 8);

        // EXPERIMENT-010 §4 — a black-to-black edge is sub-codeword content:
        // regions continuous within the quantisation step of the black fill
        // stand like the filler on both sides. It only nudges when a
        // brighter-than-black content floor exists, so it never moves an edge
        // with no gradient in it.
        (t, b, l, r) = BlankingEdgeRefiner.ToHalfCrossing(frame, counts, t, b, l, r);

        if (t == null || b == null || l == null || r == null)
            return new AutoReference(false, false, default,
                "This frame is black, so there is no picture to measure. " +
                "Move to a frame with picture and try again.");

        // Margins are measured from the frame border inward: a 1920-wide frame with picture in
        // columns 240 to 1679 gives Left 240 and Right 1920 - 1 - 1679 = 240.
        int w = frame.Width, h = frame.Height;
        var margins = new EdgeMargins(
            Top: t.Value,
            Bottom: h - 1 - b.Value,
            Left: l.Value,
            Right: w - 1 - r.Value);

        // Edges are inclusive, so picture in rows 140 to 939 is 800 rows tall.
        int contentW = r.Value - l.Value + 1;
        int contentH = b.Value - t.Value + 1;

        // Too low a dynamic range means the content fills less than half the
        // frame at some edge — a fade, a title card, very dark content. The
        // bars read from it can then be narrower than the truth, so the
        // reference is taken but flagged rather than trusted silently.
        if (contentW < 0.5 * w || contentH < 0.5 * h)
        {
            // Set but not Valid: the margins are still handed back so the caller can use them,
            // with the message as a warning.
            return new AutoReference(
                Found: true,
                Reliable: false,
                Margins: margins,
                Note: "The picture on this frame fills under half the frame " +
                         "(a fade, a title card or very dark content), so the " +
                         "bars read from it may be wrong. Move to a brighter frame.");
        }
        // An empty message means no warning for a valid reference.
        return new AutoReference(true, true, margins, "");
    }
}
