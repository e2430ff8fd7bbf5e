using System;
using System.Threading;
using System.Threading.Tasks;
using SelreRa.Core.Decode;
using SelreRa.Core.Imaging;
using SelreRa.Core.QC;

namespace SelreRa.Core.Prep;

/// <summary>
/// The one crop both the gate and the export use.
///
/// PRINCIPLES.md section 6: "the same crop used for the QC gate is the crop
/// used for export." Each of the three paths that ships as a training sample -
/// the source export, the clip export, and <c>samples collect</c> - converts one
/// class decision into one frame and then writes it out. Without this type the
/// crop had to be applied four separate times, each from its own copy of the
/// arithmetic, and those copies had already drifted: the AR sheet builder
/// computes the same pixel margins but then hands them to the blanking path as
/// though they were a centered final crop.
///
/// Turning preset margins into pixels is already shared - both halves of
/// <c>ArPresetExtensions</c> are used here.
///
/// <code>
///   var crop = PrepCrop.FromActivePicture(decoded.Image);
///   image = image.CropAndResize(crop.ToRectangle(source.Width, source.Height), width, height);
/// </code>
///
/// Resize is deliberately NOT here: the source export screenshots a whole
/// composite made of the decoded frame, its stack previews and the debug
/// overlay, so it resizes that composite rather than one frame.
/// </summary>
public enum PrepCropMode { None, Preset, Auto }

/// <summary>
/// When Active is false the margins may still hold a computed full-frame result, so callers should
/// check Active rather than the margins alone.
/// </summary>
public sealed record PrepCropResult(
    bool Active,
    EdgeMargins Margins,
    PrepCropMode Mode,
    string Note)
{
    /// <summary>
    /// The default margins here are never used for cropping, because Active is false.
    /// </summary>
    public static PrepCropResult None(string note = "")
        => new(false, default, PrepCropMode.None, note);

    public (int X, int Y, int Width, int Height) ToRectangle(int sourceWidth, int sourceHeight)
        => PrepCrop.ToRectangle(Margins, sourceWidth, sourceHeight);
}

public static class PrepCrop
{
    /// <summary>True when the margins crop nothing - the picture fills the frame.</summary>
    public static bool IsFullFrame(EdgeMargins m) => m.Left <= 0 && m.Top <= 0 && m.Right <= 0 && m.Bottom <= 0;

    /// <summary>The rectangle to feed <c>RaldenixImage.CropAndResize</c>.</summary>
    public static (int X, int Y, int Width, int Height) ToRectangle(EdgeMargins m, int sourceWidth, int sourceHeight)
        => (Math.Max(0, m.Left), Math.Max(0, m.Top),
            Math.Max(0, sourceWidth - Math.Max(0, m.Left) - Math.Max(0, m.Right)),
            Math.Max(0, sourceHeight - Math.Max(0, m.Top) - Math.Max(0, m.Bottom)));

    /// <summary>
    /// An aspect ratio the picture is known to have, given the raster size and
    /// the pixel aspect ratio it was authored with.
    /// </summary>
    public static PrepCropResult FromPreset(ArPreset preset, int sourceWidth, int sourceHeight,
        double pixelAspectRatio = 1.0)
    {
        // A missing preset or a non-positive raster size means no crop, and the result carries no
        // note.
        if (preset == ArPreset.None || sourceWidth <= 0 || sourceHeight <= 0)
            return PrepCropResult.None();
        // The margins come back as top, bottom, left, right but EdgeMargins takes left, top,
        // right, bottom, so the order is swapped here on purpose.
        var (t, b, l, r) = ArPresetExtensions.ToPixelMargins(preset, sourceWidth, sourceHeight, pixelAspectRatio);
        var m = new EdgeMargins(l, t, r, b);
        // A preset that matches the frame still returns its zero margins and a note, so the UI can
        // explain why nothing was cropped.
        if (IsFullFrame(m))
            return new(false, m, PrepCropMode.Preset,
                $"{preset.ToLabel()} fills a {sourceWidth} x {sourceHeight} frame; nothing to crop.");
        return new(true, m, PrepCropMode.Preset, "");
    }

    /// <summary>
    /// Largest common blanking in the decoded frame.
    ///
    /// This is the Auto setting's whole promise: "checks the decoded frame and
    /// finds the largest common blanking automatically, so no aspect ratio
    /// needs to be chosen." <c>BlankingAutoReference</c> is part of QC and was
    /// previously reached only through <c>QcDefaults.ForAuto</c>, so an export
    /// crop could not say where it came from - which is what this closes.
    ///
    /// A result that could not be trusted crops nothing, the same way the gate
    /// refuses: marking the wrong aspect is actively harmful.
    /// </summary>
    public static PrepCropResult FromActivePicture(in RaldenixImage frame)
    {
        var found = BlankingAutoReference.FromFrame(in frame);
        // A result that was found but is not reliable crops nothing, and the detector's own note
        // is passed on to explain why.
        if (!found.Found || !found.Reliable)
            return PrepCropResult.None(found.Note);
        if (IsFullFrame(found.Margins))
            return new(false, found.Margins, PrepCropMode.Auto,
                "The picture fills this frame; nothing to crop.");
        return new(true, found.Margins, PrepCropMode.Auto, "");
    }

    /// <summary>
    /// Auto against a file at a position. Exports call this once per frame, so
    /// a cancellation or a decode that fails is reported back as "no crop" and
    /// lets the export carry on - one bad frame must not sink a whole run.
    /// </summary>
    public static async Task<PrepCropResult> FromActivePictureAsync(string videoPath, double positionMs,
        string ffmpegPath, CancellationToken ct = default)
    {
        RaldenixImage? decoded;
        try
        {
            // Cancellation is rethrown so the whole export stops, while every other failure only
            // turns this one frame into no crop.
            decoded = await SingleFrameProbe.DecodeFrameAtAsync(videoPath, positionMs, ffmpegPath, ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e)
        {
            return PrepCropResult.None("That frame could not be read: " + e.Message);
        }
        // A null or empty decode is handled like a failed read, since an empty frame gives
        // blanking detection nothing to measure.
        if (decoded is not { } frame || frame.IsEmpty)
            return PrepCropResult.None("That frame could not be read.");
        return FromActivePicture(in frame);
    }
}
