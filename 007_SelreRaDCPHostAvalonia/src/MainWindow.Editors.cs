using Avalonia.Threading;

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
}
