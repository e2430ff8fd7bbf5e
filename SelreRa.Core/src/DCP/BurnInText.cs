using System.Globalization;

namespace SelreRa.Core.DCP;

/// <summary>
/// Resolve a <see cref="BurnIn"/>'s token to the literal string for a given frame.
/// <c>Identity</c> = "CplTitle  [UUID8]  Rn/N" from the context;
/// <c>Diagnostic</c> = the recipe summary. Frame-dependent ones (timecode,
/// frame number, reel) take the frame index; the rest ignore it.
/// </summary>
public static class BurnInText
{
    public static string For(BurnIn b, BurnInContext ctx, int frameIndex)
    {
        switch (b.Source)
        {
            case BurnInSource.Timecode:
                return FramesToTc(ctx.StartFrame + frameIndex, ctx.Fps);
            case BurnInSource.FrameNumber:
                return "f " + frameIndex.ToString(CultureInfo.InvariantCulture);
            case BurnInSource.Watermark:
                return !string.IsNullOrEmpty(b.Text) ? b.Text! : "NOT FOR DISTRIBUTION";
            case BurnInSource.Diagnostic:
                return !string.IsNullOrEmpty(b.Text) ? b.Text! : ctx.RecipeText;
            case BurnInSource.Identity:
                return Identity(b, ctx, frameIndex);
            default:
                return b.Text ?? "";
        }
    }

    /// <summary>Which reel owns absolute frame StartFrame + <paramref name="frameIndex"/>:
    /// the last reel whose start is ≤ that frame (1-based). Falls back to ctx.Reel when no
    /// per-reel starts are supplied.</summary>
    public static int ReelAt(BurnInContext ctx, int frameIndex)
    {
        var starts = ctx.ReelStarts;
        if (starts == null || starts.Count == 0) return ctx.Reel;
        // The sum is done as a long so that adding StartFrame and frameIndex cannot overflow int.
        long abs = (long)ctx.StartFrame + frameIndex;
        int reel = 1;
        // The loop does not stop at the first start that is too large, so ReelStarts must be in
        // ascending order. When no start is ≤ abs, the result is still reel 1.
        for (int i = 0; i < starts.Count; i++)
            if (starts[i] <= abs) reel = i + 1;
        return reel;
    }

    private static string Identity(BurnIn b, BurnInContext ctx, int frameIndex)
    {
        if (!string.IsNullOrEmpty(b.Text)) return b.Text!;
        // Example: "urn:uuid:1a2b3c4d-…" becomes "1a2b3c4d". A null UUID gives "[]".
        string uuid = (ctx.CplUuid ?? "").Replace("urn:uuid:", "");
        if (uuid.Length > 8) uuid = uuid.Substring(0, 8);
        // With one reel or fewer, the reel suffix is left out completely.
        string reel = ctx.ReelCount > 1
            ? "  R" + ReelAt(ctx, frameIndex).ToString(CultureInfo.InvariantCulture) + "/" + ctx.ReelCount.ToString(CultureInfo.InvariantCulture)
            : "";
        string title = ctx.CplTitle ?? "";
        return (title.Length > 0 ? title + "  " : "") + "[" + uuid + "]" + reel;
    }

    /// <summary>Frame count to HH:MM:SS:FF at the rounded frame rate.</summary>
    public static string FramesToTc(int frames, double fps)
    {
        if (frames < 0) frames = 0;
        // A non-integer rate is rounded for counting, so 23.976 counts as 24. The Max(1, …)
        // prevents dividing by zero when fps is 0 or negative.
        int f = Math.Max(1, (int)Math.Round(fps));
        int ff = frames % f;
        int totalSec = frames / f;
        int ss = totalSec % 60;
        int mm = (totalSec / 60) % 60;
        // Hours wrap at 24, so a frame 25 hours in shows as 01:…
        int hh = (totalSec / 3600) % 24;
        var ci = CultureInfo.InvariantCulture;
        return hh.ToString("00", ci) + ":" + mm.ToString("00", ci) + ":" + ss.ToString("00", ci) + ":" + ff.ToString("00", ci);
    }
}
