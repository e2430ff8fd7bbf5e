/*
 * Builds and shows a non-modal information window from an InfoSheetContent. Show hands the content
 * to Build and then shows the result, owned or free-standing. Build stacks the optional heading,
 * message, preformatted text, checkbox and titled key/value grids in a scrolling body above a
 * footer holding the caller's buttons and a close button. Monospace fonts come from application
 * resources through Res, so defaults apply where no resources exist.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using System;

namespace SelreRa.Avalonia.Common;

/// <summary>
/// A shared information sheet: a non-blocking window showing optional
/// preformatted text and a key/value table, with any buttons the caller
/// declares — <see cref="InfoSheetContent.ButtonsClose"/> decides whether a
/// button also closes the sheet. The sheet provides only layout: the caller
/// says what goes on it and what each button does. Colours and typography
/// follow the design tokens.
/// </summary>
public static class InfoSheet
{
    /// <summary>
    /// Returns the window right after showing it, without waiting for it to close.
    /// </summary>
    public static Window Show(Window? owner, InfoSheetContent c)
    {
        var win = Build(c);
        if (owner is not null) win.Show(owner); else win.Show();
        return win;
    }

    private static Window Build(InfoSheetContent c)
    {
        var body = new StackPanel
            { Spacing = 12, Margin = SheetChrome.BodyMargin };
        // Each text part is added only when non-empty, so an absent part leaves no gap in the
        // spacing.
        if (!string.IsNullOrEmpty(c.Heading))
            body.Children.Add(new TextBlock
            {
                Text = c.Heading,
                FontSize = Tok.Size("Raldenix.FontSizeTitle"),
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap,
            });
        if (!string.IsNullOrEmpty(c.Message))
            body.Children.Add(new TextBlock
            {
                Text = c.Message,
                FontSize = Tok.Size("Raldenix.FontSizeBody"),
                TextWrapping = TextWrapping.Wrap,
            });
        if (!string.IsNullOrEmpty(c.Preformatted))
        {
            var pre = new SelectableTextBlock
            {
                Text = c.Preformatted,
                FontSize = Tok.Size("Raldenix.FontSizeBody"),
                TextWrapping = TextWrapping.Wrap,
            };
            // Without the resource, for example when headless, the text keeps the default font.
            if (Res("Raldenix.FontMono") is FontFamily mono) pre.FontFamily = mono;
            body.Children.Add(pre);
        }
        if (!string.IsNullOrEmpty(c.CheckBoxLabel))
        {
            var cb = new CheckBox
            {
                Content = c.CheckBoxLabel,
                IsChecked = c.CheckBoxChecked,
                FontSize = Tok.Size("Raldenix.FontSizeBody"),
                Margin = new Thickness(0, 4, 0, 0),
            };
            // A null IsChecked is passed on as false.
            cb.IsCheckedChanged += (_, _) =>
                c.CheckBoxChanged?.Invoke(cb.IsChecked == true);
            body.Children.Add(cb);
        }
        // Each table entry becomes an uppercase section caption followed by a grid with a
        // 170-pixel key column and a wrapping value column.
        foreach (var (section, rows) in c.Table)
        {
            body.Children.Add(new TextBlock
            {
                Text = section.ToUpperInvariant(),
                Classes = { "eyebrow" },
                Margin = new Thickness(0, 8, 0, 0),
            });
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("170,*"),
                RowSpacing = 4,
            };
            for (int i = 0; i < rows.Count; i++)
            {
                // Each pair adds one auto-height row, so grid row i holds pair i.
                grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                var key = new TextBlock
                {
                    Text = rows[i].Item1,
                    FontSize = Tok.Size("Raldenix.FontSizeBody"),
                    FontWeight = FontWeight.SemiBold,
                };
                if (Res("Raldenix.FontMono") is FontFamily mono)
                    key.FontFamily = mono;
                var v = new TextBlock
                {
                    Text = rows[i].Item2,
                    FontSize = Tok.Size("Raldenix.FontSizeBody"),
                    TextWrapping = TextWrapping.Wrap,
                };
                // The key keeps the default column 0.
                Grid.SetRow(key, i);
                Grid.SetRow(v, i);
                Grid.SetColumn(v, 1);
                grid.Children.Add(key);
                grid.Children.Add(v);
            }
            body.Children.Add(grid);
        }

        var footer = SheetChrome.Footer();
        Button? primary = null;
        for (int i = 0; i < c.Buttons.Count; i++)
        {
            var (label, run) = c.Buttons[i];
            var b = SheetChrome.DialogButton(label, false, false);
            // Tips are keyed by label, so buttons sharing a label get the same tip.
            if (c.ButtonTips.TryGetValue(label, out var bt))
                ToolTip.SetTip(b, bt);
            // The handler runs before the window variable exists, so the window is found from the
            // button. The action always runs before any close.
            b.Click += (_, _) =>
            {
                run();
                if (c.ButtonsClose)
                    (TopLevel.GetTopLevel(b) as Window)?.Close();
            };
            // The primary button is held back rather than added here so it can go last. If Primary
            // matches no index, there is no primary.
            if (i == c.Primary) { primary = b; b.IsDefault = true; }
            else footer.Children.Add(b);
        }
        // The close button is the cancel button. It is the default only when no primary exists.
        var close = SheetChrome.DialogButton(c.CloseLabel, true,
            primary is null);
        if (c.ButtonTips.TryGetValue(c.CloseLabel, out var closeTip))
            ToolTip.SetTip(close, closeTip);
        footer.Children.Add(close);
        // The footer order is the other buttons, then close, then the primary. For example, with
        // three buttons and Primary 1, the order is button 0, button 2, close, button 1.
        if (primary is not null) footer.Children.Add(primary);

        var frame = new DockPanel();
        // The footer is added first and docked to the bottom, so the scroll viewer fills the
        // remaining space above it.
        DockPanel.SetDock(footer, Dock.Bottom);
        frame.Children.Add(footer);
        frame.Children.Add(new ScrollViewer
        {
            Content = body,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        });

        // A non-null Preformatted counts even when it is empty. Long content gets a fixed height
        // (Height, or 640 when that is null) and can be resized. Otherwise the window fits its
        // content's height and cannot be resized.
        bool big = c.Preformatted is not null || c.Table.Count > 0;
        var win = SheetChrome.NewWindow(c.Title, c.Width, frame);
        if (big) { win.Height = c.Height ?? 640; win.CanResize = true; }
        else { win.SizeToContent = SizeToContent.Height; win.CanResize = false; }
        close.Click += (_, _) => win.Close();
        return win;
    }

    /// <summary>The entry's theme resource, nulls when resources aren't
    /// available (headless).</summary>
    private static object? Res(string key)
        => Application.Current is { } app
        && app.TryGetResource(key, null, out var v) ? v : null;
}
