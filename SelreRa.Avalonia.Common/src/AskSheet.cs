using Avalonia.Controls;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SelreRa.Avalonia.Common;

public sealed record AskButton(string Label, string? Tip = null,
    bool IsDefault = false, bool IsCancel = false, bool Destructive = false);

public static class AskSheet
{
    /// <summary>
    /// An ask-style sheet: a window shown as a dialog over
    /// <paramref name="over"/>. Returns the index of the clicked button, or
    /// the index of the button carrying <c>IsCancel</c> (-1 if none) when the
    /// sheet is closed any other way.
    /// </summary>
    public static async Task<int> ShowAsync(Window over, string title, string body,
        IReadOnlyList<AskButton> buttons, Func<IDisposable>? enterModal = null)
    {
        // Only the first IsCancel button counts; -1 means closing by other means reports no
        // button.
        int cancel = -1;
        for (int i = 0; i < buttons.Count; i++)
            if (buttons[i].IsCancel) { cancel = i; break; }

        var msg = new TextBlock
        {
            Text = body,
            TextWrapping = TextWrapping.Wrap,
            Margin = SheetChrome.BodyMargin,
        };
        var footer = SheetChrome.Footer();
        var win = SheetChrome.NewWindow(title, 560,
            new StackPanel { Children = { msg, footer } });

        for (int i = 0; i < buttons.Count; i++)
        {
            var b = buttons[i];
            var btn = SheetChrome.DialogButton(b.Label, b.IsCancel, b.IsDefault);
            if (b.Tip is not null) ToolTip.SetTip(btn, b.Tip);
            if (b.Destructive) btn.Classes.Add("destructive");
            int idx = i;
            // The index is copied per iteration so each handler closes with its own position.
            btn.Click += (_, _) => win.Close(idx);
            footer.Children.Add(btn);
        }

        // An empty native menu keeps the owner's application menu from showing while this dialog
        // is up.
        NativeMenu.SetMenu(win, new NativeMenu());
        // Both scopes stay open until the dialog closes and are released in reverse order, even if
        // showing the dialog throws.
        using var shield = enterModal?.Invoke();
        using var _ = Interaction.ModalOwnerShield.Enter(over);
        var result = await win.ShowDialog<object?>(over);
        // A close without an int result, such as the window's close box, maps to the cancel index.
        return result is int n ? n : cancel;
    }
}
