/*
 * Builds a fixed-width editor in which a named reviewer records their own verdict on a file: a
 * disposition chosen with toggle buttons, a reason from a combo box and free text. The result
 * leaves only through two events: Committed carries the disposition, the reason and the trimmed
 * text, and Cancelled carries nothing. Choose and Update keep the checked button, the hint line
 * and the Save button's enabled state in step. When the reviewer name is blank, only a note and a
 * Close button are built. WaveSide is a separate immutable record that groups values describing
 * one side of a waveform view.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using SelreRa.Core.Audio;
using SelreRa.Core.Review;

namespace SelreRa.Avalonia.Common.Shell {
    public sealed class VerdictEditor : Border {
        /// <summary>
        /// Only Choose writes this field; the constructor's final Choose(current) call gives it its
        /// first value on the full editor.
        /// </summary>
        private ReviewerDisposition _choice;
        private readonly TextBox _text;
        private readonly ComboBox _reason;
        private readonly Button _save;
        private readonly TextBlock _hint;
        /// <summary>
        /// Entry i is the button for ReviewerVerdicts.Choices[i], and Choose depends on that index
        /// pairing to check exactly the matching button.
        /// </summary>
        private readonly ToggleButton[] _buttons;
        /// <summary>
        /// Arguments are the disposition, the reason and the trimmed text; Withdraw sends None,
        /// None and an empty string.
        /// </summary>
        public event Action<ReviewerDisposition, VerdictReason, string> Committed;
        public event Action Cancelled;
        public VerdictEditor(ReviewerDisposition current, string currentText, string reviewerName) {
            _text = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 64, MaxHeight = 140 };
            _reason = new ComboBox { ItemsSource = ReviewerVerdicts.Reasons, SelectedIndex = 0, MinWidth = 160 };
            _save = new Button { Content = "Save verdict", MinWidth = 110 };
            _hint = new TextBlock { TextWrapping = TextWrapping.Wrap };
            Width = 400;
            Padding = Tok.Thickness("Raldenix.Pad.Panel");
            var panel = new StackPanel { Spacing = Tok.Double("Raldenix.Space.Related", 8) };
            panel.Children.Add(new TextBlock { Text = "Your verdict on this file", FontWeight = FontWeight.SemiBold });
            // A whitespace-only name counts as missing, so this branch returns before the reason
            // box, text box and Save button are added or wired.
            if (reviewerName.Trim().Length == 0) {
                var note = new TextBlock { Text = "A verdict belongs to a person. Enter your name in the Reviewer box first, then give your verdict.", TextWrapping = TextWrapping.Wrap };
                var noteBrush = Tok.Brush("Raldenix.TextDimBrush");
                if (noteBrush != null) {
                    note.Foreground = noteBrush;
                }
                var close = new Button { Content = "Close" };
                ToolTip.SetTip(close, "Close without giving a verdict.");
                close.Click += (_, _) => Cancelled?.Invoke();
                panel.Children.Add(note);
                panel.Children.Add(close);
                Child = panel;
                // Keeps the field non-null in the early-return path, where no toggle buttons are
                // created.
                _buttons = Array.Empty<ToggleButton>();
                return;
            }
            var givenBy = new TextBlock { Text = string.Concat("Given by ", reviewerName.Trim(), ". It stands beside the engine's verdict, which never changes."), TextWrapping = TextWrapping.Wrap, FontSize = Tok.Size("Raldenix.FontSizeSmall") };
            var mutedBrush = Tok.Brush("Raldenix.TextMutedBrush");
            if (mutedBrush != null) {
                givenBy.Foreground = mutedBrush;
            }
            panel.Children.Add(givenBy);
            var choices = new WrapPanel { Orientation = Orientation.Horizontal };
            _buttons = new ToggleButton[ReviewerVerdicts.Choices.Count];
            for (int index = 0; index < _buttons.Length; index++) {
                // Copied into a per-iteration local so each Click lambda captures its own
                // disposition.
                ReviewerDisposition disposition = ReviewerVerdicts.Choices[index];
                var button = new ToggleButton { Content = ReviewerVerdicts.Label(disposition) };
                button.Classes.Add("viewseg");
                string tip;
                switch (disposition) {
                case ReviewerDisposition.Pass:
                    tip = "Pass: you have seen the result and it is acceptable.";
                    break;
                case ReviewerDisposition.PassWithExceptions:
                    tip = "Pass with exceptions: acceptable, with what you accepted stated.";
                    break;
                case ReviewerDisposition.Fail:
                    tip = "Fail: not acceptable. Words and a reason are required.";
                    break;
                // Covers NeedsRework and any other value that ReviewerVerdicts.Choices might
                // contain.
                default:
                    tip = "Needs rework: send it back. Words and a reason are required.";
                    break;
                }
                ToolTip.SetTip(button, tip);
                button.Click += (_, _) => Choose(disposition);
                _buttons[index] = button;
                choices.Children.Add(button);
            }
            var track = new Border { Child = choices, HorizontalAlignment = HorizontalAlignment.Left };
            track.Classes.Add("segtrack");
            panel.Children.Add(track);
            ToolTip.SetTip(_reason, "What the verdict is mostly about.");
            panel.Children.Add(_reason);
            var hintBrush = Tok.Brush("Raldenix.TextDimBrush");
            if (hintBrush != null) {
                _hint.Foreground = hintBrush;
            }
            _hint.FontSize = Tok.Size("Raldenix.FontSizeSmall");
            panel.Children.Add(_hint);
            _text.Text = currentText;
            _text.Watermark = "In words (required for Fail, Needs rework and Pass with exceptions)";
            ToolTip.SetTip(_text, "Say what you found, so a colleague reading the report understands the verdict.");
            _text.TextChanged += (_, _) => Update();
            panel.Children.Add(_text);
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = Tok.Double("Raldenix.Space.Related", 8), HorizontalAlignment = HorizontalAlignment.Right };
            // Withdraw is offered only when a verdict already exists to take back.
            if (current != ReviewerDisposition.None) {
                var withdraw = new Button { Content = "Withdraw verdict" };
                withdraw.Classes.Add("subnav");
                ToolTip.SetTip(withdraw, "Take your verdict back. The history keeps what was said and by whom.");
                withdraw.Click += (_, _) => Committed?.Invoke(ReviewerDisposition.None, VerdictReason.None, "");
                actions.Children.Add(withdraw);
            }
            var cancel = new Button { Content = "Cancel" };
            ToolTip.SetTip(cancel, "Close without changing anything.");
            cancel.Click += (_, _) => Cancelled?.Invoke();
            _save.Classes.Add("go");
            ToolTip.SetTip(_save, "Save your verdict under your name. It is recorded at once and printed in every report.");
            _save.Click += (_, _) => {
                // Save is checked again here even though Update disables the button whenever
                // CanSave is false.
                if (CanSave()) {
                    // With no selected item, the reason falls back to Other; a null text is
                    // treated as empty before trimming.
                    Committed?.Invoke(_choice, (VerdictReason)(_reason.SelectedItem ?? VerdictReason.Other), (_text.Text ?? "").Trim());
                }
            };
            actions.Children.Add(cancel);
            actions.Children.Add(_save);
            panel.Children.Add(actions);
            Child = panel;
            // Runs last because it touches _buttons, _hint and _save. For current None, no button
            // is checked, the hint reads "Choose your verdict." and Save starts disabled.
            Choose(current);
        }
        /// <summary>
        /// These three dispositions require written words; a Pass does not.
        /// </summary>
        private bool NeedsWords => _choice is ReviewerDisposition.PassWithExceptions or ReviewerDisposition.Fail or ReviewerDisposition.NeedsRework;
        private bool CanSave() {
            // Example: Fail with text "   " gives IsNullOrWhiteSpace true, so this returns false;
            // Pass with empty text returns true.
            return _choice != ReviewerDisposition.None && (!NeedsWords || !string.IsNullOrWhiteSpace(_text.Text));
        }
        private void Choose(ReviewerDisposition d) {
            _choice = d;
            for (int index = 0; index < _buttons.Length; index++) {
                _buttons[index].IsChecked = ReviewerVerdicts.Choices[index] == d;
            }
            // The hint reads _choice through NeedsWords, so _choice must be assigned before this
            // line.
            _hint.Text = d == ReviewerDisposition.None ? "Choose your verdict." : NeedsWords ? "Words are required for this verdict." : "Words are optional for a Pass.";
            Update();
        }
        /// <summary>
        /// Called after every text change and every choice, so the Save button always reflects
        /// CanSave.
        /// </summary>
        private void Update() {
            _save.IsEnabled = CanSave();
        }
    }
    /// <summary>
    /// Silence is a list of tuples holding two doubles and a string, Timecode turns a long into a
    /// display string, and Anchor is optional and defaults to null.
    /// </summary>
    public sealed record WaveSide(string Name, long Frame, long Total, double Fps, WaveformSeries Wave, IReadOnlyList<(double, double, string)> Silence, Func<long, string> Timecode, string EmptyHint, long? Anchor = null);
}
