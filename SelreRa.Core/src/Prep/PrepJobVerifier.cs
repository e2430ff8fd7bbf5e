/*
 * Counts the frame images a prep job wrote and compares them with the number expected, branch by
 * branch, then returns the totals, a verdict and a summary line. The one-argument Verify lists the
 * file names in the output folder and passes them to the overload that does the work. That
 * overload builds an anchored filename pattern from the video's base name, the job tag, an
 * optional crop index, a frame number of five or more digits and the image extension. A multi-crop
 * job gets one branch per crop window. Any other job gets a single branch whose index is null.
 */
using System.Text.RegularExpressions;

namespace SelreRa.Core.Prep;

public sealed record PrepJobOutcome(IReadOnlyList<PrepJobBranch> Branches, PrepJobVerdict Verdict)
{
    public long Written => Branches.Sum(b => b.Written);
    public long Expected => Branches.Sum(b => b.Expected);
    public long Shortfall => Branches.Sum(b => b.Missing);

    /// <summary>
    /// Each message is formatted with the invariant culture, so the text does not depend on the
    /// machine's current culture.
    /// </summary>
    public string Summary => Verdict switch {
        PrepJobVerdict.Shortfall => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"wrote {Written} of {Expected} expected frames ({Shortfall} missing)"),
        PrepJobVerdict.NothingWritten => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"wrote no frames ({Expected} expected)"),
        _ => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"wrote {Written} of {Expected} expected frames")
    };
}

/// <summary>
/// Checks a finished job by counting the frame files it wrote, per crop
/// branch, against the frame count expected for each branch.
/// </summary>
public static class PrepJobVerifier
{
    /// <summary>
    /// When the output folder is missing, the name list is empty, every branch counts zero and the
    /// verdict is NothingWritten.
    /// </summary>
    public static PrepJobOutcome Verify(PrepJobSpec spec, string jobId)
        => Verify(spec, jobId,
            Directory.Exists(spec.OutputDir)
                ? Directory.EnumerateFiles(spec.OutputDir).Select(Path.GetFileName).OfType<string>()
                : Array.Empty<string>());

    public static PrepJobOutcome Verify(PrepJobSpec spec, string jobId, IEnumerable<string> fileNames)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // The names are materialised once because each branch runs its own pattern over the full
        // list.
        var names = fileNames.ToList();
        long expectedEach = ExtractionEngine.ExpectedFrames(spec);
        // The prefix is escaped so characters such as '.' in the video name match literally: for
        // "clip.mp4" it becomes "clip_r" plus the job tag plus "_".
        string prefix = Regex.Escape(Path.GetFileNameWithoutExtension(spec.VideoPath)
                                     + "_r" + ExtractionEngine.JobTag(jobId) + "_");
        string ext = spec.ImageFormat == PrepStillFormat.Jpg ? "jpg" : "png";

        var branches = new List<PrepJobBranch>();
        // A MultiCropCount of 1 or less is checked with the single, un-indexed pattern.
        if (spec.MultiCrop && spec.MultiCropCount > 1)
        {
            bool hasPrecrop = ExtractionEngine.HasPrecrop(spec);
            // The branch count comes from the crop windows computed on the pre-crop size, or on
            // the source size when there is no pre-crop, not from MultiCropCount itself.
            int count = ExtractionEngine.ComputeCropWindows(
                hasPrecrop ? spec.PreCropW : spec.SourceWidth,
                hasPrecrop ? spec.PreCropH : spec.SourceHeight,
                spec.MultiCropCount).Count;
            // For crop 2 and png, a name must be the prefix, then "c2_", five or more digits and
            // ".png". The "_" after the index keeps "c12_" frames out of branch 1.
            for (int i = 0; i < count; i++)
                branches.Add(new PrepJobBranch(i, Count(names, $@"^{prefix}c{i}_\d{{5,}}\.{ext}$"), expectedEach));
        }
        else
        {
            branches.Add(new PrepJobBranch(null, Count(names, $@"^{prefix}\d{{5,}}\.{ext}$"), expectedEach));
        }

        // NothingWritten is tested first, so an empty job is not reported as a shortfall. A job
        // with one branch at 0 and another at 10 of 10 gives Shortfall.
        PrepJobVerdict verdict = branches.All(b => b.Written == 0) ? PrepJobVerdict.NothingWritten
            : branches.Any(b => b.Missing > 0) ? PrepJobVerdict.Shortfall
            : PrepJobVerdict.Complete;
        return new PrepJobOutcome(branches, verdict);
    }

    private static long Count(List<string> names, string pattern)
    {
        var re = new Regex(pattern, RegexOptions.CultureInvariant);
        return names.LongCount(n => re.IsMatch(n));
    }
}
