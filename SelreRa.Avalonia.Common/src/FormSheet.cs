using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using SelreRa.Avalonia.Common.Interaction;
using Avalonia.Controls.Primitives;
using Avalonia.Input;

namespace SelreRa.Avalonia.Common;

/// <summary>
/// The modal FORM sheet: the platform sheet chrome around a two-column form. Returns a
/// dictionary of the ENTERED VALUES for each field key on OK (trimmed text for text cells,
/// "true"/"false" for checks, the chosen string for choice cells), or null on Cancel or
/// cancellation. Uses the SheetChrome window/footer helpers and the modal owner shield, and
/// the same FormField keys the caller's getters read — no parallel field model.
///
/// Checks sharing a non-empty <see cref="FormField.Group"/> are laid out CONSECUTIVELY as one
/// 2-column checkbox matrix under the shared label — an ungrouped check keeps the full-width
/// row, and every other field kind is unchanged.
/// </summary>
public static class FormSheet
{
    /// <summary>
    /// Builds and shows the form modally over owner, returning trimmed values keyed by
    /// FormField.Key on OK, or null on Cancel or when ct is cancelled. onChanged receives "" once
    /// before showing, then each edited key.
    /// </summary>
    public static async Task<IReadOnlyDictionary<string, string>?> ShowAsync(
        Window owner,
        string title,
        string message,
        IReadOnlyList<FormField> fields,
        string primaryLabel,
        Action<string, FormSheetState>? onChanged = null,
        CancellationToken ct = default)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("120,*"),
            // Raldenix Space: Panel between paired blocks.
            ColumnSpacing = Tok.Double("Raldenix.Space.Panel", 16),
            // Raldenix Space: Inset between rows.
            RowSpacing = Tok.Double("Raldenix.Space.Inset", 12),
        };
        grid.Classes.Add("form");
        Control? first = null;
        Button primary = null!;
        var state = new FormSheetState();
        var getters = state.Getters;
        var quiet = false;

        // One guarded settle per state mutation — the single algorithm every form shares.
        void settle(string key)
        {
            // The quiet flag stops re-entry: setters that onChanged calls raise change events, and
            // those must not call onChanged again while it is still running.
            if (quiet || onChanged == null) return;
            quiet = true;
            try { onChanged(key, state); }
            finally { quiet = false; }
        }

        // The Primary button's label follows the schema — dialogs may re-label it as
        // field values change.
        state.PrimaryTextSetter = t => primary.Content = t;

        var checks = new List<Func<bool>>();
        // Every field does NOT necessarily occupy its own row — consecutive checks sharing a
        // Group share one UniformGrid, and field i is not grid row i (hence the separate
        // next-row counter; rows only advance when a new label+editor row is created).
        var nextRow = 0;
        var currentGroup = "";
        UniformGrid? matrix = null;
        foreach (var f in fields)
        {
            // Only a check whose non-empty Group equals the group just opened joins the matrix.
            // Any other field in between resets currentGroup, so the same group appearing later
            // starts a new labelled row.
            if (f.Kind == FormFieldKind.Check && f.Group.Length > 0 && f.Group == currentGroup &&
                matrix != null)
            {
                // A continuation checkbox of the open matrix — its cell lives under the
                // existing shared label row (no new label, no new grid row).
                var gbox = new CheckBox { Content = f.Hint ?? "", IsChecked = f.Value == "true" };
                // A continuation check writes its getter into the same state.Getters map as every
                // other field, so it is returned on OK like the rest.
                state.Getters[f.Key] = () => gbox.IsChecked == true ? "true" : "false";
                state.Setters[f.Key] = v => gbox.IsChecked = v == "true";
                var gkey = f.Key;
                gbox.IsCheckedChanged += (_, __) =>
                {
                    settle(gkey);
                    updateDefault();
                };
                state.Controls[f.Key] = gbox;
                // A continuation's row is only its own checkbox. Hiding it through Rows leaves the
                // shared label and the other cells in place.
                state.Rows[f.Key] = new Control[] { gbox };
                matrix.Children.Add(gbox);
                continue;
            }
            // Only checks can open a matrix. Every other kind clears the group, so a check that
            // follows never continues across it.
            currentGroup = f.Kind == FormFieldKind.Check ? f.Group : "";
            matrix = null;
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var label = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(f.Label) ? "" : f.Label + ":",
                VerticalAlignment = VerticalAlignment.Top,
            };
            // Tokenized ramp: label = sentence-case semibold (role .formlabel).
            label.Classes.Add("formlabel");
            Grid.SetRow(label, nextRow);
            grid.Children.Add(label);

            Control input;
            switch (f.Kind)
            {
                case FormFieldKind.Choice:
                    var cb = new ComboBox
                    {
                        ItemsSource = f.Choices,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                    };
                    // A Value missing from Choices gives IndexOf -1, which is clamped to the first
                    // item. An empty list leaves nothing selected, and the getter then returns "".
                    if (f.Choices.Count > 0)
                        cb.SelectedIndex = Math.Max(0, f.Choices.ToList().IndexOf(f.Value));
                    else cb.SelectedIndex = -1;
                    getters[f.Key] = () => cb.SelectedItem as string ?? "";
                    state.Setters[f.Key] = v =>
                    {
                        // A setter value that is not among Choices is ignored, so the current
                        // selection stays.
                        var i = f.Choices.ToList().IndexOf(v);
                        if (i >= 0) cb.SelectedIndex = i;
                    };
                    if (f.Required)
                        checks.Add(() =>
                        {
                            // Index 0 does not count as filled, so for a required choice the first
                            // item acts as the "nothing chosen" entry. A disabled combo never
                            // blocks OK.
                            return !cb.IsEnabled || cb.SelectedIndex > 0;
                        });
                    var ckey = f.Key;
                    cb.SelectionChanged += (_, __) =>
                    {
                        settle(ckey);
                        updateDefault();
                    };
                    input = cb;
                    break;
                case FormFieldKind.Check:
                    var box = new CheckBox { Content = f.Hint ?? "", IsChecked = f.Value == "true" };
                    getters[f.Key] = () => box.IsChecked == true ? "true" : "false";
                    state.Setters[f.Key] = v => box.IsChecked = v == "true";
                    var bkey = f.Key;
                    box.IsCheckedChanged += (_, __) =>
                    {
                        settle(bkey);
                        updateDefault();
                    };
                    input = box;
                    break;
                default:
                    var multiline = f.Kind == FormFieldKind.Multiline;
                    var tb = new TextBox
                    {
                        Text = f.Value,
                        AcceptsReturn = multiline,
                        TextWrapping = multiline ? global::Avalonia.Media.TextWrapping.Wrap : global::Avalonia.Media.TextWrapping.NoWrap,
                        MinHeight = multiline ? f.MinHeight : 0,
                        Watermark = f.Watermark,
                        VerticalContentAlignment = multiline ? VerticalAlignment.Top : VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                    };
                    // Drag-to-adjust timecode is attached only when a positive frame rate is
                    // given; other text fields stay plain.
                    if (f.TimecodeFps > 0)
                    {
                        TimecodeDragAdjust.SetFps(tb, f.TimecodeFps);
                        TimecodeDragAdjust.SetMaxFrame(tb, f.TimecodeMax);
                        TimecodeDragAdjust.SetFallback(tb, f.TimecodeFallback);
                        TimecodeDragAdjust.SetEnabled(tb, true);
                    }
                    getters[f.Key] = () => tb.Text ?? "";
                    state.Setters[f.Key] = v => tb.Text = v;
                    if (f.Required)
                        checks.Add(() =>
                        {
                            // Whitespace-only text counts as empty, which matches the Trim applied
                            // to returned values.
                            return !tb.IsEnabled || (tb.Text ?? "").Trim().Length > 0;
                        });
                    var tkey = f.Key;
                    tb.TextChanged += (_, __) =>
                    {
                        settle(tkey);
                        updateDefault();
                    };
                    input = tb;
                    break;
            }
            state.Controls[f.Key] = input;
            if (first == null) first = input;

            // Control + hint column: a shared-label matrix puts THIS checkbox in cell 0 of the
            // fresh UniformGrid; everything else stays the single-column stack.
            var column = new StackPanel { Spacing = Tok.Double("Raldenix.Space.Related", 8) };
            // currentGroup is non-empty only for a grouped check, so only that check opens a
            // 2-column UniformGrid. Later checks in the same group fill it two to a row.
            if (currentGroup.Length > 0)
            {
                matrix = new UniformGrid { Columns = 2 };
                matrix.Children.Add(input);
                column.Children.Add(matrix);
            }
            else column.Children.Add(input);
            // The checkbox's own Content IS its hint, so it never repeats below itself.
            if (!string.IsNullOrEmpty(f.Hint) && f.Kind != FormFieldKind.Check)
            {
                var hint = new TextBlock
                {
                    Text = f.Hint,
                    TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
                };
                hint.Classes.Add("formhint"); // Tokenized ramp: explanation = small (role .formhint).
                column.Children.Add(hint);
            }
            Grid.SetRow(column, nextRow);
            Grid.SetColumn(column, 1);
            grid.Children.Add(column);
            // The label and editor column are stored together so a caller can show or hide the
            // whole row through state.Rows.
            state.Rows[f.Key] = (Control[])[label, column];
            nextRow++;
        }

        var body = new StackPanel
        {
            // Raldenix Space: Panel between body zones.
            Spacing = Tok.Double("Raldenix.Space.Panel", 16),
            Margin = SheetChrome.BodyMargin,
        };
        if (!string.IsNullOrEmpty(message))
            body.Children.Add(new TextBlock
            {
                Text = message,
                TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
                FontSize = Tok.Size("Raldenix.FontSizeBody"),
            });
        body.Children.Add(grid);

        var cancel = SheetChrome.DialogButton("Cancel", true, false);
        primary = new Button { Content = primaryLabel, IsDefault = true };
        primary.Padding = new Thickness(16, 0);
        var footer = SheetChrome.Footer(cancel, primary);

        var panel = new DockPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        panel.Children.Add(footer);
        panel.Children.Add(new ScrollViewer
        {
            Content = body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        });

        var win = SheetChrome.NewWindow(title, 560, panel);
        // Width stays 560; only the HEIGHT is bounded to the owner's working area so the
        // footer + OK/Cancel can't be pushed offscreen by a many-row form. A ScrollViewer
        // inside the sheet displays any overflow.
        try
        {
            var screen = owner.Screens?.ScreenFromVisual(owner);
            if (screen != null)
                win.MaxHeight = Math.Max(400, screen.WorkingArea.Height / Math.Max(1, screen.Scaling) - 24);
        }
        catch { /* no display answer — keep the unbounded height */ }
        // Sets an empty native menu on the sheet window.
        NativeMenu.SetMenu(win, new NativeMenu());
        var ok = false;
        primary.Click += (_, __) => { ok = true; win.Close(); };
        // Enter dispatches the Primary action when it is enabled.
        win.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Return && e.Key != Key.Enter) return;
            // Enter on a timecode field that is being edited only finishes editing;
            // ⌘-Return commits the edit and submits the sheet. A multiline field keeps
            // plain Return for its own line breaks.
            var textBox = e.Source as TextBox;
            // While a timecode field is being typed into, plain Enter is left to that field. Only
            // Meta+Enter commits the edit and goes on to submit.
            if (textBox != null && TimecodeDragAdjust.IsEntering(textBox))
            {
                if (!e.KeyModifiers.HasFlag(KeyModifiers.Meta))
                    return;
                TimecodeDragAdjust.Commit(textBox);
            }
            if (textBox is { AcceptsReturn: true } && !e.KeyModifiers.HasFlag(KeyModifiers.Meta))
                return;
            // Enter on a focused push button is left to that button. Toggle buttons such as
            // checkboxes still submit.
            if (e.Source is Button b && b is not ToggleButton) return;
            if (primary.IsEnabled)
            {
                ok = true;
                win.Close();
            }
            // Enter is marked handled even when OK is disabled, so it does not go on to other
            // handlers.
            e.Handled = true;
        }, RoutingStrategies.Tunnel, handledEventsToo: false);
        cancel.Click += (_, __) => win.Close();
        win.Opened += (_, __) => first?.Focus();

        // Seed the state once, after the form's tree is built, so callers that derive
        // values from the initial fields see them before the user edits anything.
        if (onChanged != null)
        {
            // The seed call is quiet too, so setters it runs do not call onChanged again.
            // updateDefault runs only afterwards, so OK reflects the seeded values.
            quiet = true;
            try { onChanged("", state); }
            finally { quiet = false; }
        }
        // The Primary button stays disabled while required fields are empty.
        void updateDefault() => primary.IsEnabled = checks.All(c => c());
        updateDefault();

        // Cancellation closes the sheet and yields no result.
        using var reg = ct.Register(() =>
            global::Avalonia.Threading.Dispatcher.UIThread.Post(() => { ok = false; win.Close(); }));
        using (ModalOwnerShield.Enter(owner))
            await win.ShowDialog(owner);
        // A cancellation that arrives after OK still returns null, so the result is never returned
        // for a cancelled token.
        return ok && !ct.IsCancellationRequested
            ? getters.ToDictionary(kv => kv.Key, kv => kv.Value().Trim())
            : null;
    }
}
