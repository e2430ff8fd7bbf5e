/*
 * Holds the observable state behind the results pane: the skipped-files banner, the delivery and
 * conformance lines, the check filter and severity toggles, the finding counts, the gate flags and
 * verdict, and the tips for the summary pills. The CommunityToolkit generator turns each annotated
 * field into a property that raises change notifications. Changing the filter, any severity
 * toggle, guidance or tooltips reruns RebuildCheckResults. The guidance, tooltip and update-check
 * toggles also write through to _settings and save it at once.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SelreRa.Core.DCP;

namespace SelreRa.DCP.Host.Avalonia;

public partial class MainWindowViewModel : ObservableObject
{
    [ObservableProperty]
    private string? _skippedBanner;

    [ObservableProperty]
    private bool _showSkippedDetail;

    /// <summary>
    /// Flipping the warning flag also notifies the four banner styling properties, so bindings to
    /// their derived colours and glyph refresh with it.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(SkippedBannerBg), nameof(SkippedBannerBorder), nameof(SkippedBannerAccent), nameof(SkippedBannerGlyph))]
    [ObservableProperty]
    private bool _skippedIsWarning;

    [ObservableProperty]
    private string _skippedBannerTip = null!;

    /// <summary>
    /// A new note also notifies HasSkippedNote, keeping visibility bindings in step.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSkippedNote))]
    private string? _skippedNote;

    [ObservableProperty]
    private bool _hasDelivery;

    [ObservableProperty]
    private string? _deliveryHeadline;

    [ObservableProperty]
    private string? _conformanceLine;

    [ObservableProperty]
    private string? _conformanceTip;

    /// <summary>
    /// The generated setter skips equal values, so reassigning the current filter does not trigger
    /// a rebuild.
    /// </summary>
    [ObservableProperty] private string _checkFilter = CheckFilterModes.Default;

    partial void OnCheckFilterChanged(string value) => RebuildCheckResults();

    [ObservableProperty]
    private bool _sevErrorOn;

    partial void OnSevErrorOnChanged(bool value) => RebuildCheckResults();

    [ObservableProperty]
    private bool _sevWarnOn;

    partial void OnSevWarnOnChanged(bool value) => RebuildCheckResults();

    [ObservableProperty]
    private bool _sevInfoOn;

    partial void OnSevInfoOnChanged(bool value) => RebuildCheckResults();

    [ObservableProperty]
    private bool _sevNoteOn;

    partial void OnSevNoteOnChanged(bool value) => RebuildCheckResults();

    [ObservableProperty] private int _findNote;
    [ObservableProperty] private int _findErr;
    [ObservableProperty] private int _findWarn;
    [ObservableProperty] private int _findInfo;

    [ObservableProperty]
    private string? _findingsSummary;

    [ObservableProperty]
    private bool _gateClean;

    [ObservableProperty]
    private bool _gateErrors;

    [ObservableProperty]
    private bool _gateFailed;

    [ObservableProperty]
    private bool _gateIncomplete;

    [ObservableProperty]
    private bool _gateNotValidated;

    [ObservableProperty]
    private string? _gateHeadline;

    [ObservableProperty]
    private bool _hasVerdict;

    [ObservableProperty]
    private string? _gateVerdict;

    /// <summary>
    /// A new partial note also notifies HasPartialNote.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(HasPartialNote))]
    [ObservableProperty]
    private string? _gatePartialNote;

    [ObservableProperty] private bool _hasSuppressed;
    [ObservableProperty] private string? _suppressedSummary;
    [ObservableProperty] private bool _showGuidance;
    [ObservableProperty] private bool _checkUpdatesOnStartup;

    /// <summary>
    /// The setting is saved before the rebuild, so the results list is recomputed under the new
    /// value.
    /// </summary>
    partial void OnShowGuidanceChanged(bool value)
    {
        _settings.ShowGuidance = value;
        _settings.Save();
        RebuildCheckResults();
    }

    /// <summary>
    /// Unlike the other toggles, this one is only saved and triggers no rebuild.
    /// </summary>
    partial void OnCheckUpdatesOnStartupChanged(bool value)
    {
        _settings.CheckForUpdatesOnStartup = value;
        _settings.Save();
    }

    /// <summary>
    /// The field initializer bypasses the generated setter, so the default of true neither runs
    /// OnShowTooltipsChanged nor saves settings at construction.
    /// </summary>
    [ObservableProperty]
    private bool _showTooltips = true;

    partial void OnShowTooltipsChanged(bool value)
    {
        _settings.ShowTooltips = value;
        _settings.Save();
        RebuildCheckResults();
    }

    [ObservableProperty] private SummaryTip? _errPillTip;
    [ObservableProperty] private SummaryTip? _warnPillTip;
}
