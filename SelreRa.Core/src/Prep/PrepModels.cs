/*
 * Data types shared with the extraction engine: the job spec it reads, the progress it derives
 * from ffmpeg's frame counter, the result it returns and the still format choice.
 */
namespace SelreRa.Core.Prep;

public enum PrepStillFormat
{
    Png,
    Jpg
}

public record PrepExtractionProgress(
    int FramesPercent,
    long FramesWritten);

/// <summary>
/// FramesWritten counts all crop branches together. ExtractionEngine sets Cancelled only on
/// cancellation, and Error is null in that case.
/// </summary>
public record PrepExtractionResult(
    bool Ok,
    long FramesWritten,
    bool Cancelled,
    string? Error);

/// <summary>Square crop window (origin and edge length) in effective source pixels.</summary>
public record CropWindow(int X, int Y, int Size);

public record PrepJobSpec
{
    public string VideoPath { get; set; }
    public string ClassName { get; set; }
    public string OutputDir { get; set; }
    public PrepStillFormat ImageFormat { get; set; }
    public int JpegQuality { get; set; }
    public double InTimeSec { get; set; }
    public double OutTimeSec { get; set; }
    public double OutputFps { get; set; }
    public int OutputWidth { get; set; }
    public int OutputHeight { get; set; }
    /// <summary>
    /// The values X 0, Y 0, W -1, H -1 mean no pre-crop. Any other combination makes
    /// ExtractionEngine crop to W×H at X,Y first.
    /// </summary>
    public int PreCropX { get; set; }
    public int PreCropY { get; set; }
    public int PreCropW { get; set; }
    public int PreCropH { get; set; }
    public bool MultiCrop { get; set; }
    public int MultiCropCount { get; set; }
    public int SourceWidth { get; set; }
    public int SourceHeight { get; set; }
    public double SourceFps { get; set; }
}
