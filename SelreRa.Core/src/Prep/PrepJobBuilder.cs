namespace SelreRa.Core.Prep;

/// <summary>
/// Assembles the prep processor's job spec from already-validated settings
/// and the confirmed crop: in/out resolution (explicit point else the whole
/// clip), the crop folded into preCrop* x/y/w/h, and -1 sentinels when there
/// is no crop at all.
/// </summary>
public static class PrepJobBuilder
{
    /// <summary>
    /// Builds the job spec. sourceWidth/sourceHeight are the crop
    /// reference's dimensions (the recorded frame); cropActive False writes
    /// the -1 "no pre-crop" sentinel so the backend resolves its own default.
    /// The crop margins default to 0.
    /// </summary>
    public static PrepJobSpec Build(
        string videoPath,
        string className,
        string outputDir,
        PrepExtractionSettings extraction,
        int sourceWidth,
        int sourceHeight,
        double durationMs,
        double inPointMs,
        double outPointMs,
        bool cropActive,
        int cropTop = 0,
        int cropBottom = 0,
        int cropLeft = 0,
        int cropRight = 0,
        double sourceFps = 0)
    {
        // A negative in or out point means unset: start at 0, end at the clip duration; e.g. in
        // -1, out -1, duration 8000 gives 0 to 8 seconds.
        double startMs = inPointMs >= 0 ? inPointMs : 0;
        double endMs = outPointMs >= 0 ? outPointMs : durationMs;

        var spec = new PrepJobSpec
        {
            VideoPath = videoPath,
            ClassName = className,
            OutputDir = outputDir,
            InTimeSec = startMs / 1000.0,
            OutTimeSec = endMs / 1000.0,
            OutputFps = extraction.OutputFps,
            OutputWidth = extraction.OutputWidth,
            OutputHeight = extraction.OutputHeight,
            MultiCrop = extraction.MultiCrop,
            MultiCropCount = extraction.MultiCropCount,
            SourceWidth = sourceWidth,
            SourceHeight = sourceHeight,
            SourceFps = sourceFps,
            ImageFormat = extraction.ImageFormat,
            JpegQuality = extraction.JpegQuality,
        };

        if (cropActive)
        {
            spec.PreCropX = cropLeft;
            spec.PreCropY = cropTop;
            // Width is what remains after both side margins, clamped at 0 so oversized margins
            // never give a negative size; e.g. 1920 - 100 - 220 = 1600.
            spec.PreCropW = Math.Max(0, sourceWidth - cropLeft - cropRight);
            spec.PreCropH = Math.Max(0, sourceHeight - cropTop - cropBottom);
        }
        else
        {
            spec.PreCropX = 0;
            spec.PreCropY = 0;
            // -1 width and height mean no pre-crop; X and Y are still set to 0 so no values from
            // an earlier crop carry over.
            spec.PreCropW = -1;
            spec.PreCropH = -1;
        }

        return spec;
    }

    /// <summary>
    /// Crop-result form: takes the active flag and margins from the crop result.
    /// </summary>
    public static PrepJobSpec Build(
        string videoPath,
        string className,
        string outputDir,
        PrepExtractionSettings extraction,
        int sourceWidth,
        int sourceHeight,
        double durationMs,
        double inPointMs,
        double outPointMs,
        PrepCropResult crop,
        double sourceFps = 0) =>
        Build(
            videoPath, className, outputDir, extraction, sourceWidth, sourceHeight,
            durationMs, inPointMs, outPointMs, crop.Active,
            crop.Margins.Top, crop.Margins.Bottom, crop.Margins.Left, crop.Margins.Right,
            sourceFps);
}
