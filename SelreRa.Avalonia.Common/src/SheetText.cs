using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace SelreRa.Avalonia.Common;

/// <summary>
/// The body/dim/muted foreground levels dialogs use, resolved through the shared
/// text brush tokens instead of literal brushes.
/// </summary>
public enum TextTone { Primary, Dim, Muted }

/// <summary>
/// Text helpers that size and tint from tokens, so dialogs follow the shared theme.
/// </summary>
public static class SheetText
{
    /// <summary>A centred text line sized and tinted from tokens.</summary>
    public static TextBlock Centered(string text, string sizeKey = "Raldenix.FontSizeBody", FontWeight weight = FontWeight.Normal, TextTone tone = TextTone.Primary)
    {
        var t = new TextBlock
        {
            Text = text,
            FontSize = Tok.Size(sizeKey),
            FontWeight = weight,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        SetTone(t, tone);
        return t;
    }

    /// <summary>Tints a text block with the tone's token brush, when the token resolves.</summary>
    public static void SetTone(TextBlock t, TextTone tone)
    {
        IBrush brush = Tok.Brush(tone switch
        {
            TextTone.Dim => "Raldenix.TextDimBrush",
            TextTone.Muted => "Raldenix.TextMutedBrush",
            _ => "Raldenix.TextPrimaryBrush"
        });
        // An unresolved token leaves the foreground as inherited rather than clearing it.
        if (brush is not null)
        {
            t.Foreground = brush;
        }
    }
}
