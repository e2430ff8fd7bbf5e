/*
 * Builds the visual for a shortcut's key sequence. Each token of a Shortcut is turned into display
 * text and laid out in a horizontal wrap panel, either as plain dimmed text or as a bordered key
 * cap styled from theme tokens.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using SelreRa.Core.DCP;
using SelreRa.Core.Keys;
using KeyGesture = SelreRa.Core.Keys.KeyGesture;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>A shortcut's keys as the sheet shows them: each key a cap, the words and separators between them plain.</summary>
public static class ShortcutSheet
{
    public static Control Keys(Shortcut s)
    {
        var row = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var tokens = s.Tokens;
        for (int i = 0; i < tokens.Count; i++)
        {
            string text = Shortcut.Display(tokens[i]);
            // Tokens the shortcut marks as text (the words and separators between keys) get no
            // cap, and continue skips the cap building below.
            if (s.IsTextAt(i))
            {
                row.Children.Add(new TextBlock
                {
                    Text = text,
                    Foreground = Tok.Brush("Raldenix.TextDimBrush"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(2, 0, 4, 0),
                });
                continue;
            }
            // A token that parses as a gesture shows its Caps form. One that does not parse keeps
            // its display text, so an unrecognised key still gets a cap.
            var cap = new Border
            {
                Child = new TextBlock { Text = KeyGesture.TryParse(text, out var g) ? g.Caps : text, FontSize = Tok.Size("Raldenix.FontSizeSmall") },
                Padding = new Thickness(5, 1),
                Margin = new Thickness(0, 1, 4, 1),
                CornerRadius = Tok.Radius("Raldenix.RadiusSm"),
                BorderThickness = new Thickness(1),
                BorderBrush = Tok.Brush("Raldenix.BorderBrush"),
                Background = Tok.Brush("Raldenix.BgTertiaryBrush"),
            };
            row.Children.Add(cap);
        }
        return row;
    }
}
