using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using SelreRa.Avalonia.Common;
using SelreRa.Avalonia.Common.Shell;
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

    private void WireEditors()
    {
        DataContextChanged += (_, _) =>
        {
            if (_editorsVm is { } old) old.PropertyChanged -= OnEditorsVmChanged;
            _editorsVm = DataContext as MainWindowViewModel;
            if (_editorsVm is not { } vm) return;
            vm.PropertyChanged += OnEditorsVmChanged;
            ShowRunMonitor();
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
}
