using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>
/// The one place yes/no confirmations live (S3 §4.2: 'never a modal that needs
/// no input — consent prompts and confirmations may be modal'). One builder over
/// the SheetChrome window chrome.
///
/// Accept carries the "go" style; cancel is Esc. The host keeps
/// its own try/catch around the await.
/// </summary>
public static class ConfirmSheet
{
    /// <summary>
    /// Awaits the dialog; closing the window by other means gives the default bool, false.
    /// </summary>
    public static async Task<bool> AskAsync(global::Avalonia.Controls.Window owner,
        string title, string heading, string body, string acceptLabel,
        string cancelLabel = "Cancel", string? acceptTip = null, string? cancelTip = null)
        => await Build(title, heading, body, acceptLabel, cancelLabel, acceptTip, cancelTip).ShowDialog<bool>(owner);

    internal static global::Avalonia.Controls.Window Build(string title, string heading, string body,
        string acceptLabel, string cancelLabel, string? acceptTip, string? cancelTip)
    {
        // IsDefault stays false so Enter never accepts; only a click on accept, or its own key
        // activation when focused, closes with true.
        var accept = new Button { Content = acceptLabel, MinWidth = 120, IsDefault = false };
        accept.Classes.Add("go");
        accept.Classes.Add("sheetbtn");

        // IsCancel lets the platform route Esc to this button; the window KeyDown handler below
        // also closes with false.
        var cancel = new Button { Content = cancelLabel, MinWidth = 96, IsCancel = true };
        cancel.Classes.Add("sheetbtn");

        ToolTip.SetTip(accept, acceptTip ?? "Accept and continue.");
        ToolTip.SetTip(cancel, cancelTip ?? "Do not continue. Nothing is changed.");

        // Cancel first, accept last: macOS sheet convention (cancel left,
        // primary right).
        var footer = SheetChrome.Footer(cancel, accept);

        var heading_tb = new TextBlock { Text = heading, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold, FontSize = Tok.Size("Raldenix.FontSizeSection") };
        var body_tb = new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap };
        // The body keeps the default foreground when the dim brush is missing or not a brush.
        if (Res("Raldenix.TextDimBrush") is IBrush dim) body_tb.Foreground = dim;

        var panel = new StackPanel();
        heading_tb.Margin = new Thickness(32, 24, 32, 0);
        body_tb.Margin    = new Thickness(32, 12, 32, 8);
        panel.Children.Add(heading_tb);
        panel.Children.Add(body_tb);
        panel.Children.Add(footer);

        // Close(true) and Close(false) become the result of ShowDialog<bool>, so AskAsync returns
        // true only for accept.
        var win = SheetChrome.NewWindow(title, 560, panel);

        accept.Click += (_, _) => win.Close(true);
        cancel.Click += (_, _) => win.Close(false);

        // Esc cancels on the window.
        win.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { win.Close(false); e.Handled = true; }
        };

        // Safe focus: cancel, never accept (S3 §4.2).
        win.Opened += (_, _) => cancel.Focus();

        return win;
    }

    /// <summary>
    /// Returns null with no running application or an unknown key, so callers must type-test the
    /// result.
    /// </summary>
    private static object? Res(string key)
        => Application.Current is { } a && a.TryGetResource(key, null, out var v) ? v : null;
}
