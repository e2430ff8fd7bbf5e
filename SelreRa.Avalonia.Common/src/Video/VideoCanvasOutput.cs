using Avalonia.Controls;
using Avalonia.Media;

namespace SelreRa.Avalonia.Common.Video;

/// <summary>The monitor's picture surface: the frame set as its source, fitted whole to the display.</summary>
public sealed class VideoCanvasOutput : Image
{
    public VideoCanvasOutput() { Stretch = Stretch.Uniform; }

    protected override System.Type StyleKeyOverride => typeof(Image);
}
