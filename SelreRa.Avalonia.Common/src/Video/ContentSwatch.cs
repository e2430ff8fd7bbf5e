/*
 * A Border filled with a given color and hidden when the color is null. StyleKeyOverride lets
 * Border styles apply to it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace SelreRa.Avalonia.Common.Video;

public sealed class ContentSwatch : Border
{
    public ContentSwatch()
    {
        Classes.Add("contentswatch");
    }

    protected override Type StyleKeyOverride => typeof(Border);

    public void SetColor(System.Drawing.Color? c)
    {
        Background = c is { } v ? new SolidColorBrush(global::Avalonia.Media.Color.FromArgb(v.A, v.R, v.G, v.B)) : null;
        IsVisible = c != null;
    }
}
