using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using SelreRa.Core.Review;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>
/// The small sheet where a reviewer writes a note: what it is ABOUT (a <see cref="NoteCategory"/>)
/// and HOW BAD (<see cref="NoteSeverity"/>), then the sentence itself.
///
/// Writing the note is the whole job here, so it is the whole surface: the where-line and the name
/// above, the two choices, the box, the two buttons.
///
/// Severity is a row of toggle buttons, NOT a drop-down: an open list is the single most expensive
/// thing a reviewer can be interrupted by. Nothing can ever be Informational AND Critical, so
/// picking one IS unpicking the others; <see cref="Choose"/> keeps the row in step on every press.
/// </summary>
public sealed class NoteEditor : Border
{
    /// <summary>
    /// Only the starting value; the constructor calls Choose(Minor) again once the toggle row
    /// exists, so this and that call must name the same severity.
    /// </summary>
    NoteSeverity _severity = NoteSeverity.Minor;   // open notes that do not stop delivery are ordinary

    readonly TextBox  _text = new()
    {
        AcceptsReturn = true,
        TextWrapping  = TextWrapping.Wrap,
        MinHeight     = 72,
        MaxHeight     = 160,
    };
    readonly ComboBox _category = new()
    {
        ItemsSource   = ReviewNotes.Categories,
        SelectedIndex = 0,
        MinWidth      = 120,
    };
    readonly Button   _save = new() { Content = "Add note", MinWidth = 100 };
    readonly ToggleButton[] _sev;

    /// <param name="where">Located as THE REVIEWER READS IT: a document page AND its heading.</param>
    public NoteEditor(string where, string reviewerName)
    {
        Width   = 380;
        Padding = Tok.Thickness("Raldenix.Pad.Panel");

        var panel = new StackPanel { Spacing = Tok.Double("Raldenix.Space.Related") };

        // One line: "Note " and where it sits. Do NOT mention delivery status here.
        panel.Children.Add(new TextBlock
        {
            Text          = "Note " + where,
            FontWeight    = FontWeight.SemiBold,
            TextWrapping  = TextWrapping.Wrap,
        });

        // NAMING: either name the writer or say plainly that no name is set.
        if (reviewerName.Trim().Length == 0)
        {
            var none = new TextBlock
            {
                Text         = "A note belongs to a person. Enter your name in the Reviewer box first, then add the note.",
                TextWrapping = TextWrapping.Wrap,
            };

            var dimNone = Tok.Brush("Raldenix.TextDimBrush");
            if (dimNone != null) none.Foreground = dimNone;

            var closeBtn = new Button { Content = "Close" };
            ToolTip.SetTip(closeBtn, "Close without adding a note.");

            closeBtn.Click += (_, _) => Cancelled?.Invoke();

            panel.Children.Add(none);
            panel.Children.Add(closeBtn);
            Child = panel;

            // With no reviewer name there is no severity row, so Choose loops over an empty array
            // and never touches a missing toggle; Save is never added, so Committed cannot fire.
            _sev       = [];
            return;
        }

        var namedIn = new TextBlock
        {
            Text     = "Written by " + reviewerName.Trim(),
            FontSize = Tok.Size("Raldenix.FontSizeSmall"),
        };

        var dim = Tok.Brush("Raldenix.TextMutedBrush");
        if (dim != null) namedIn.Foreground = dim;

        panel.Children.Add(namedIn);

        // HOW BAD: one toggle button per severity, in a centred track.
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        // One toggle per entry in ReviewNotes.Severities, in the same order, so Choose can match
        // index i of _sev against index i of the list.
        _sev = new ToggleButton[ReviewNotes.Severities.Count];
        for (int i = 0; i < _sev.Length; i++)
        {
            var sv  = ReviewNotes.Severities[i];
            var seg = new ToggleButton { Content = ReviewNotes.Label(sv) };
            seg.Classes.Add("viewseg");
            // The last arm covers every severity the first three do not name, so a new severity
            // added to the list would show the Critical text.
            ToolTip.SetTip(seg,
                            sv switch
                            {
                                NoteSeverity.FYI           => "For information: nothing to fix.",
                                NoteSeverity.Minor         => "Minor: worth fixing, does not stop delivery.",
                                NoteSeverity.Major         => "Major: should be fixed before delivery; an open Major note counts against the review.",
                                _                          => "Critical: must be fixed; an open Critical note fails the review.",
                            });
            // The press is routed through Choose so a toggle never stays on or off by its own
            // click: clicking the checked one leaves it checked, and the previous one is turned
            // off.
            seg.Click += (_, _) => Choose(sv);
            _sev[i] = seg;
            row.Children.Add(seg);
        }

        var track = new Border
        {
            Child               = row,
            HorizontalAlignment = HorizontalAlignment.Center,
            Classes             = { "segtrack" },
        };
        panel.Children.Add(track);

        // What the problem is ABOUT is a fixed list; the severity says HOW bad it is, and the two
        // are never conflated.
        ToolTip.SetTip(_category, "What kind of problem the note is about.");
        panel.Children.Add(_category);

        _text.Watermark = "What did you see or hear?";

        ToolTip.SetTip(_text, "Say what is wrong and where, in a sentence a colleague can act on.");

        // Save follows the text: whitespace-only text keeps it disabled, so a note can never be
        // added blank.
        _text.TextChanged += (_, _) => _save.IsEnabled = !string.IsNullOrWhiteSpace(_text.Text);
        panel.Children.Add(_text);

        // Cancel sits to the left of the main action: the thing that throws away a sentence you just
        // typed must not be the button your pointer arrived at. The spacing is what separates the
        // decisions, the look does not.
        var buttons = new StackPanel
        {
            Orientation         = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing             = Tok.Double("Raldenix.Space.Related"),
        };

        var cancel = new Button { Content = "Cancel" };
        ToolTip.SetTip(cancel, "Close without adding a note.");

        cancel.Click += (_, _) => Cancelled?.Invoke();
        buttons.Children.Add(cancel);

        _save.Classes.Add("go");
        _save.IsEnabled = false;   // cannot add an empty note

        ToolTip.SetTip(_save, "Add this note under your name. It is numbered, saved at once, and printed in every report.");

        // If nothing is selected in the category box, the category falls back to the enum's
        // default value.
        _save.Click += (_, _) =>
        {
            // Checked again at click time because the button state is only refreshed on
            // TextChanged; the text handed on is trimmed.
            if (!string.IsNullOrWhiteSpace(_text.Text))
                Committed?.Invoke(_text.Text.Trim(), _category.SelectedItem is NoteCategory c ? c : default, _severity);
        };

        // Added AFTER Cancel so Add note sits on the right.
        buttons.Children.Add(_save);

        panel.Children.Add(buttons);
        Child = panel;

        // Runs last, after every toggle is created, so exactly Minor starts checked and _severity
        // agrees with the row.
        Choose(NoteSeverity.Minor);
    }

    /// <summary>One choice only: Informational/Minor/Major/Critical can never be on together.</summary>
    void Choose(NoteSeverity s)
    {
        _severity = s;
        // Sets IsChecked on every toggle, not just the new one, so the row always shows exactly
        // one choice.
        for (int i = 0; i < _sev.Length; i++)
            _sev[i].IsChecked = ReviewNotes.Severities[i] == s;
    }

    public event Action<string, NoteCategory, NoteSeverity>? Committed;
    public event Action? Cancelled;
}
