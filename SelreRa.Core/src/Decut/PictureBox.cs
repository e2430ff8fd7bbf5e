using System;

namespace SelreRa.Core.Decut;

/// <summary>A rectangle of a picture in normalised coordinates (0..1).</summary>
public readonly record struct PictureBox(double X, double Y, double W, double H)
{
    /// <summary>A box that covers the whole picture.</summary>
    public static readonly PictureBox Whole = new(0, 0, 1, 1);

    /// <summary>The part of a source picture that fills a render area of another
    /// aspect ratio, centred. Ratios within 1 % of each other return
    /// <see cref="Whole"/>.</summary>
    public static PictureBox Fill(int srcW, int srcH, int renW, int renH)
    {
        double src = (double)srcW / srcH;
        double ren = (double)renW / renH;
        // A 1% tolerance avoids cropping when the ratios are nearly equal, for example 1920×1080
        // against 1280×720.
        if (Math.Abs(src / ren - 1) <= 0.01) return Whole;
        // A wider source is cropped left and right, otherwise top and bottom. For example, 4:3
        // into 16:9 keeps the full width and a height of 0.75, with Y = 0.125.
        return src > ren
            ? new PictureBox((1 - ren / src) / 2, 0, ren / src, 1)
            : new PictureBox(0, (1 - src / ren) / 2, 1, src / ren);
    }
}
