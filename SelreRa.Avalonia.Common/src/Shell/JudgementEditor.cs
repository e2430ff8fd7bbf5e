/*
 * Builds an inline editor for judging one finding: a three-way toggle choice with a line
 * explaining it, a required reason, and Cancel, Save and sometimes Clear buttons. The editor
 * stores nothing itself; it reports the outcome through the Committed and Cancelled events. Choose
 * and Update share _choice and the reason text, so Save is enabled only when a status is picked
 * and the reason is not blank. Static helpers turn a key event into a status and into the row and
 * control that key names, so callers can open the editor at that row. KeyMapEditorHost only
 * carries the delegates and lists a key map editor is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SelreRa.Core.DCP;
using SelreRa.Core.Diagnostics;
using SelreRa.Core.Review;
using Avalonia.Layout;
using SelreRa.Core.Keys;
using System.Collections.Immutable;

namespace SelreRa.Avalonia.Common.Shell;

// The judgement editor: inline, with the choices and their meaning at hand.
public sealed class JudgementEditor : Border
{
    /// <summary>
    /// The status picked in the segments. Unreviewed means nothing is picked yet, and Save stays
    /// disabled.
    /// </summary>
    private FindingStatus _choice;
    private readonly TextBox _reason;
    private readonly TextBlock _meaning;
    private readonly Button _save;
    private readonly ToggleButton _confirm, _waive, _falsePos;

    public event Action<FindingStatus, string>? Committed;
    public event Action? Cancelled;

    /// <summary>
    /// Unreviewed and any status not listed fall through to the prompt text.
    /// </summary>
    private static string Meaning(FindingStatus s) => s switch
    {
        FindingStatus.Confirmed => "A real problem. It keeps its severity: a confirmed error fails the reviewed verdict until it is fixed.",
        FindingStatus.Waived => "A real finding, accepted for this delivery. It stays in every report, badged and counted.",
        FindingStatus.FalsePositive => "Not a real problem: the check was wrong here. It stays in every report, badged.",
        _ => "Choose what this finding is.",
    };

    // The three judgement keys of the review context.
    public static FindingStatus? StatusForKey(KeyEventArgs e) => SuiteKeys.Match(e, KeyContext.Results) switch
    {
        "review.confirm" => FindingStatus.Confirmed,
        "review.waive" => FindingStatus.Waived,
        "review.falsePositive" => FindingStatus.FalsePositive,
        _ => null,
    };

    // WHOSE row a key names: the selected row of the list the key came from, else the one whose
    // control holds focus. One rule, so every caller agrees about which finding a key judges.
    public static (T Row, Control Target)? KeyTarget<T>(KeyEventArgs e, Func<Button, bool> isAnchor) where T : class
    {
        if (e.Source is TextBox) return null; // typing is not judging

        T? row = null;
        Control? target = null;
        var focused = e.Source as Visual;
        // Focus inside a ListBox whose selected item is a T lets the selection win, even if focus
        // sits on another row's control. The target is that item's container, or the box itself
        // when no container exists for it.
        if (focused is not null && focused.FindAncestorOfType<ListBox>(true) is { } box && box.SelectedItem is T sel)
        {
            row = sel;
            target = box.ContainerFromItem(sel) ?? (Control)box;
        }
        else if (focused is not null)
        {
            // Otherwise, walk outward from the focused visual and stop at the first control bound
            // to a T.
            foreach (var v in focused.GetSelfAndVisualAncestors())
            {
                if (v is not Control c || v.DataContext is not T r) continue;
                // After this, target widens up through parents bound to the same row object. For
                // example, a button inside a grid inside a border, all bound to row r, yields the
                // border.
                row = r;
                target = c;
                while (target.GetVisualParent() is Control p && p.DataContext == (object)r) target = p;
                break; // the innermost row carrying a T
            }
        }

        // Neither path found a row, for example when focus is outside any row, so no finding is
        // named.
        if (row is null || target is null) return null;
        // Prefer the first visible button under the target bound to this same row that the
        // caller's isAnchor accepts. Otherwise the row's outer control is returned.
        var anchor = target.GetVisualDescendants().OfType<Button>()
            .FirstOrDefault(b => b.DataContext == (object)row && b.IsEffectivelyVisible && isAnchor(b));
        return (row, anchor ?? target);
    }

    public JudgementEditor(string title, FindingStatus current, string currentReason, string reviewerName,
        bool? judged = null)
    {
        // Fixed width; the Tok calls read named resources, with a fallback of 8 where one is
        // given.
        Width = 380;
        Padding = Tok.Thickness("Raldenix.Pad.Panel");
        _reason = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 64, MaxHeight = 140 };
        _meaning = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _save = new Button { Content = "Save judgment", MinWidth = 120 };
        _confirm = new ToggleButton { Content = "Confirm" };
        _waive = new ToggleButton { Content = "Waive" };
        _falsePos = new ToggleButton { Content = "False positive" };

        var stack = new StackPanel { Spacing = Tok.Double("Raldenix.Space.Related", 8) };
        stack.Children.Add(new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold });

        // Nobody to hold responsible for the judgment = not open yet: a judgment says who made the call.
        if (reviewerName.Trim().Length == 0)
        {
            var needsName = new TextBlock { Text = "A judgment belongs to a person. Choose who is reviewing first (the Reviewer button), then judge this finding.", TextWrapping = TextWrapping.Wrap };
            if (Tok.Brush("Raldenix.TextDimBrush") is { } weak) needsName.Foreground = weak;
            var closeButton = new Button { Content = "Close" };
            ToolTip.SetTip(closeButton, "Close without judging.");
            closeButton.Click += (_, _) => Cancelled?.Invoke();
            stack.Children.Add(needsName);
            stack.Children.Add(closeButton);
            Child = stack;
            // Returning here skips the segments, reason, Save, the Esc handler and Choose. Only
            // Close raises Cancelled, and no judgment can be committed.
            return;
        }
        var signingAs = new TextBlock { Text = "Judging as " + reviewerName.Trim(), FontSize = Tok.Size("Raldenix.FontSizeSmall") };
        if (Tok.Brush("Raldenix.TextMutedBrush") is { } signEtched) signingAs.Foreground = signEtched;
        stack.Children.Add(signingAs);

        // A segmented three-way choice: a row of toggle buttons, one checked.
        var segments = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (btn, status, tip) in new[] {
            (_confirm, FindingStatus.Confirmed, "Confirm: a real problem."),
            (_waive, FindingStatus.Waived, "Waive: real, but accepted for this delivery."),
            (_falsePos, FindingStatus.FalsePositive, "False positive: the check was wrong here."),
        })
        {
            btn.Classes.Add("viewseg");
            ToolTip.SetTip(btn, tip);
            // Clicking a ToggleButton flips its own IsChecked. Choose then rewrites all three, so
            // clicking the already checked segment leaves it checked, and exactly one is checked
            // after any click.
            var target = status;
            ((Button)btn).Click += (_, _) => Choose(target);
            segments.Children.Add(btn);
        }

        var chooserTrack = new Border { Child = segments, HorizontalAlignment = HorizontalAlignment.Left }; // segmented-control track
        chooserTrack.Classes.Add("segtrack"); stack.Children.Add(chooserTrack);

        if (Tok.Brush("Raldenix.TextDimBrush") is { } dim) _meaning.Foreground = dim;
        _meaning.FontSize = Tok.Size("Raldenix.FontSizeSmall");
        stack.Children.Add(_meaning);

        _reason.Text = currentReason;
        _reason.Watermark = "Why? (required)";
        // The reason is usually the first thing written: land the caret in it the moment the editor opens.
        AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(() => { _reason.Focus(); _reason.CaretIndex = _reason.Text?.Length ?? 0; });
        ToolTip.SetTip(_reason, "Say why, in a sentence: a reviewer who reads the report later needs the reason. Required for every judgment.");
        // Every edit to the reason re-evaluates whether Save may be enabled.
        _reason.TextChanged += (_, _) => Update();
        stack.Children.Add(_reason);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = Tok.Double("Raldenix.Space.Related", 8), HorizontalAlignment = HorizontalAlignment.Right };

        // A judgment already on record gets a way back: a reviewer who judged the wrong finding can take it back.
        if (judged ?? current != FindingStatus.Unreviewed)
        {
            // When judged is null, a current status other than Unreviewed decides whether Clear
            // appears; a value passed for judged overrides that. Clear commits Unreviewed with an
            // empty reason, so it skips the reason requirement.
            var clear = new Button { Content = "Clear judgment" };
            clear.Classes.Add("subnav");
            ToolTip.SetTip(clear, "Take the judgment back. The history keeps what was said and by whom.");
            clear.Click += (_, _) => Committed?.Invoke(FindingStatus.Unreviewed, "");
            actions.Children.Add(clear);
        }

        var cancel = new Button { Content = "Cancel" };
        ToolTip.SetTip(cancel, "Close without changing anything.");
        cancel.Click += (_, _) => Cancelled?.Invoke();
        _save.Classes.Add("go");
        ToolTip.SetTip(_save, "Save this judgment under your name. It is recorded at once and shown in every report.");

        _save.Click += (_, _) =>
        {
            // This repeats Update's test at click time and trims the reason it sends. "  fixed  "
            // is sent as "fixed", and a reason of only spaces sends nothing.
            if (_choice != FindingStatus.Unreviewed && _reason.Text?.Trim().Length > 0)
                Committed?.Invoke(_choice, _reason.Text.Trim());
        };
        actions.Children.Add(cancel);
        actions.Children.Add(_save);
        stack.Children.Add(actions);

        Child = stack;

        // Esc closes the editor without changing anything (save stays deliberate).
        KeyDown += (_, e) =>
        {
            // Esc bubbling up from the reason box or the buttons also lands here. It is marked
            // handled so no outer handler acts on the same key.
            if (e.Key == Key.Escape) { Cancelled?.Invoke(); e.Handled = true; }
        };

        // This runs last because it needs _meaning and _save built. With current Unreviewed and a
        // prefilled reason, Save still stays disabled until a segment is picked.
        Choose(current);
    }

    private void Choose(FindingStatus s)
    {
        _choice = s;
        _confirm.IsChecked = s == FindingStatus.Confirmed;
        _waive.IsChecked = s == FindingStatus.Waived;
        _falsePos.IsChecked = s == FindingStatus.FalsePositive;
        _meaning.Text = Meaning(s);
        Update();
    }

    /// <summary>
    /// Save becomes usable only when a status is chosen and the reason has non-whitespace text. The
    /// save click handler checks the same thing again.
    /// </summary>
    private void Update() => _save.IsEnabled = _choice != FindingStatus.Unreviewed && !string.IsNullOrWhiteSpace(_reason.Text);
}

/// <summary>
/// Holds init-only settings: the required ones for building a fresh map, listing its rows, the
/// section names, saving and naming exports, plus optional hooks.
/// </summary>
public sealed class KeyMapEditorHost
{
    public required Func<KeyMap> NewMap { get; init; }
    /// <summary>
    /// Unless a host supplies its own list, the presets come from KeyPresets.All.
    /// </summary>
    public Func<IReadOnlyList<KeyPreset>> Presets { get; init; } = () => KeyPresets.All;
    public required Func<KeyMap, IReadOnlyList<Shortcut>> Rows { get; init; }
    public required IReadOnlyList<string> Sections { get; init; }
    /// <summary>
    /// Save, SavedWhere and ExportName each return a string when called. What those strings hold is
    /// not shown here.
    /// </summary>
    public required Func<string> Save { get; init; }
    public required Func<string> SavedWhere { get; init; }
    public required Func<string> ExportName { get; init; }
    /// <summary>
    /// The optional members stay null unless the host sets them. This list pairs each command id
    /// with a reason string.
    /// </summary>
    public Func<IReadOnlyList<(string CommandId, string Reason)>>? RefusedAtLoad { get; init; }
    public Action<string>? Log { get; init; }
    public Action<bool>? SuspendMenuKeys { get; init; }
    /// <summary>
    /// Returns the preset together with a flag named Replaced; DeletePreset returns a bool for its
    /// name argument.
    /// </summary>
    public Func<string, (KeyPreset Preset, bool Replaced)>? SavePreset { get; init; }
    public Func<string, bool>? DeletePreset { get; init; }
}
