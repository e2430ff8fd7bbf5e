using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using SelreRa.Avalonia.Common;
using SelreRa.Avalonia.Common.Shell;
using SelreRa.Avalonia.Common.Video;
using SelreRa.Core.Review;

namespace SelreRa.DCP.Host.Avalonia;

/// <summary>
/// The program's own editors in the window: the judgment editor on a finding, the verdict editor and the note
/// editor at the frame on screen, with the pins of the notes drawn over the preview; and the run monitor on the
/// Checks tab.
/// </summary>
public partial class MainWindow
{
    private MainWindowViewModel? _editorsVm;

    /// <summary>The frame a note is being made at (-1 while none is) and the pin clicked on the picture for it.</summary>
    private long _noteFrame = -1;
    private (double X, double Y)? _notePin;

    private void WireEditors()
    {
        DataContextChanged += (_, _) =>
        {
            if (_editorsVm is { } old)
            {
                old.PropertyChanged -= OnEditorsVmChanged;
                old.ReviewNotesChanged -= ShowPins;
            }
            _editorsVm = DataContext as MainWindowViewModel;
            if (_editorsVm is not { } vm) return;
            vm.PropertyChanged += OnEditorsVmChanged;
            vm.ReviewNotesChanged += ShowPins;
            ShowRunMonitor();
        };
        PreviewPins.GuideLight = Tok.Brush("Raldenix.Overlay.White90Brush");
        PreviewPins.GuideDark = Tok.Brush("Raldenix.Overlay.Black40Brush");
        PreviewImage.PropertyChanged += (_, e) =>
        {
            if (e.Property == Image.SourceProperty || e.Property == BoundsProperty) ShowPins();
        };
        NoteList.SelectionChanged += (_, _) => ShowPins();
        PreviewSurround.AddHandler(PointerPressedEvent, OnPicturePressed, handledEventsToo: true);
        EditorPopup.Closed += (_, _) =>
        {
            if (EditorPopup.IsOpen) return;
            _noteFrame = -1;
            _notePin = null;
            ShowPins();
        };
    }

    private void OnEditorsVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MainWindowViewModel.RunMonitor)) return;
        if (Dispatcher.UIThread.CheckAccess()) ShowRunMonitor();
        else Dispatcher.UIThread.Post(ShowRunMonitor);
    }

    /// <summary>The view model's run monitor snapshot, handed to the card as it is.</summary>
    private void ShowRunMonitor()
    {
        if (_editorsVm?.RunMonitor is not { } m) return;
        RunMonitorCard.Update(m.running, m.outcome, m.actionedCaption, m.sentence, m.fraction, m.remainingText,
            m.caption, m.counts, m.pips, m.currentFraction);
    }

    /// <summary>One editor at a time, in the window's popup beside <paramref name="anchor"/>.</summary>
    private void OpenEditor(Control anchor, Border editor, bool lightDismiss)
    {
        EditorPopup.IsOpen = false;
        editor.Background = Tok.Brush("Raldenix.BgSecondaryBrush");
        editor.BorderBrush = Tok.Brush("Raldenix.BorderBrush");
        editor.BorderThickness = new Thickness(1);
        EditorPopup.Child = editor;
        EditorPopup.PlacementTarget = anchor;
        EditorPopup.IsLightDismissEnabled = lightDismiss;
        EditorPopup.IsOpen = true;
    }

    private void CloseEditor() => EditorPopup.IsOpen = false;

    // ---- a finding's judgment ----

    private void OnFindingReview(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: DcpFindingRow row } button) OpenJudgement(row, button, row.Review.Status);
    }

    /// <summary>C, W or F: the finding in focus, in the judgment editor with that choice made.</summary>
    private void JudgeFocused(FindingStatus choice)
    {
        var key = new KeyEventArgs { Source = FocusManager?.GetFocusedElement() };
        if (JudgementEditor.KeyTarget<DcpFindingRow>(key, b => b.Tag as string == "review") is { } target)
            OpenJudgement(target.Row, target.Target, choice);
    }

    private void OpenJudgement(DcpFindingRow row, Control anchor, FindingStatus choice)
    {
        if (_vm is not { } vm) return;
        var current = row.Source is { } source ? vm.CurrentReview?.For(source) : null;
        var editor = new JudgementEditor(row.CheckName + ": " + row.Description, choice, current?.Reason ?? "",
            vm.ReviewerName, row.Review.HasStatus);
        editor.Committed += (status, reason) =>
        {
            if (vm.SetFindingReview(row, status, reason)) CloseEditor();
            else vm.Status = "The judgment was not recorded: run a validation on this package first.";
        };
        editor.Cancelled += CloseEditor;
        OpenEditor(anchor, editor, true);
    }

    // ---- the reviewer's verdict ----

    private void OnReviewerVerdict(object? sender, RoutedEventArgs e)
    {
        if (_vm is not { } vm || sender is not Control anchor) return;
        var now = vm.ReviewerVerdictInForce;
        var editor = new VerdictEditor(now?.Disposition ?? ReviewerDisposition.None, now?.Text ?? "", vm.ReviewerName);
        editor.Committed += (d, reason, text) =>
        {
            if (vm.SetReviewerVerdict(d, reason, text) is { } why) vm.Status = why;
            else CloseEditor();
        };
        editor.Cancelled += CloseEditor;
        OpenEditor(anchor, editor, true);
    }

    // ---- a note at the frame on screen, and its pin ----

    private void OnAddNote(object? sender, RoutedEventArgs e) => OpenNoteEditor();

    /// <summary>Playback pauses and the note editor opens at the frame on screen; while it is open a click on the
    /// picture pins the note there.</summary>
    private void OpenNoteEditor()
    {
        if (_vm is not { CanTakeNotes: true } vm) return;
        StopPlayback();
        long frame = _frame;
        var editor = new NoteEditor("at " + Timecode(frame) + " · click the picture to pin it", vm.ReviewerName);
        editor.Committed += (text, category, severity) =>
        {
            if (vm.AddReviewNote(frame, (int)Math.Round(Fps), category, severity, text, null, pin: _notePin) != null)
                CloseEditor();
        };
        editor.Cancelled += CloseEditor;
        OpenEditor(NoteButton, editor, false);
        _noteFrame = frame;
        _notePin = null;
    }

    private void OnPicturePressed(object? sender, PointerPressedEventArgs e)
    {
        if (_noteFrame < 0 || _noteFrame != _frame || PreviewImage.Source == null) return;
        if (ReviewPinOverlay.FractionOf(e.GetPosition(PreviewPins), PictureRect()) is not { } pin) return;
        _notePin = pin;
        ShowPins();
        e.Handled = true;
    }

    /// <summary>The pins of the notes at the frame on screen, the selected note's emphasized, and the pin of the
    /// note being made.</summary>
    private void ShowPins()
    {
        var selected = (NoteList.SelectedItem as ReviewNoteRow)?.Id;
        var pins = new List<PinMark>();
        foreach (var n in _vm?.CurrentReview?.Notes ?? [])
            if (n.HasPin && (n.Frame == _frame || n.OutFrame is { } end && _frame > n.Frame && _frame <= end))
                pins.Add(new PinMark(n.X!.Value, n.Y!.Value, n.NumberLabel, n.Id == selected));
        if (_notePin is { } p && _noteFrame == _frame) pins.Add(new PinMark(p.X, p.Y, "new", true));
        if (pins.Count == 0) PreviewPins.Clear();
        else PreviewPins.Show(pins, PictureRect());
    }
}
