using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace SelreRa.Avalonia.Common;

/// <summary>
/// The shared dialog frame: width, margins, and the footer button row.
/// Kept deliberately small and free of any product vocabulary so host
/// applications with their own windows can reuse it without inheriting SelreRa wording.
/// </summary>
public static class SheetChrome
{
    /// <summary>The widths dialogs here are built at. Narrow: a confirmation or a short form; standard: a form; wide: a pane-split dialog.</summary>
    public const double Narrow = 460;
    /// <summary>
    /// Fixed widths: windows built here do not resize, and their height follows content.
    /// </summary>
    public const double Standard = 560;
    public const double Wide = 620;

    /// <summary>The 32 px side margins, 24 px above and 8 px below the dialog body.</summary>
    public static Thickness BodyMargin { get; } = new Thickness(32, 24, 32, 8);

    /// <summary>The footer's margins: 32 px sides, 8 px above and 24 px below.</summary>
    public static Thickness FooterMargin { get; } = new Thickness(32, 8, 32, 24);

    /// <summary>Neutral footer button: Cancel left of the confirm.</summary>
    public static Button DialogButton(string label, bool isCancel = false, bool isDefault = false)
    {
        var b = new Button { Content = label, IsCancel = isCancel, IsDefault = isDefault };
        b.Classes.Add("sheetbtn");
        return b;
    }

    /// <summary>Right-aligned button row at the dialog's bottom edge, in the order given.</summary>
    public static StackPanel Footer(params Control[] buttons)
    {
        // Spacing comes from the shared token, falling back to 8 when the token is missing.
        var p = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = Tok.Double("Raldenix.Space.Related", 8),
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = FooterMargin
        };
        foreach (Control b in buttons)
        {
            p.Children.Add(b);
        }

        return p;
    }

    /// <summary>A dialog window with the given width, sized to its content's height, with the shared background colour.</summary>
    public static Window NewWindow(string title, double width, Control content)
    {
        var w = new Window
        {
            Title = title,
            Width = width,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = content
        };
        // The background is set only when the token resolves; otherwise the theme default stays.
        if (Tok.Brush("Raldenix.BgPrimaryBrush") is { } bg)
        {
            w.Background = bg;
        }

        return w;
    }
}
