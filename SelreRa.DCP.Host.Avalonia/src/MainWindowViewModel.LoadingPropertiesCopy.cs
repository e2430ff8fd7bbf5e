/*
 * Declares state for a window's view model as observable partial properties; the
 * CommunityToolkit.Mvvm source generator supplies each accessor body and raises PropertyChanged
 * whenever a setter stores a different value. The properties cover package loading and problems,
 * finding filters, run progress and status text, export options and package or proxy run views.
 * Their values are set elsewhere in the class.
 */
using SelreRa.Avalonia.Common;
using System.Collections.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using SelreRa.Core.DCP;

namespace SelreRa.DCP.Host.Avalonia;

public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// The initializer sets the backing value without raising a change notification, so bindings
    /// start from this text.
    /// </summary>
    [ObservableProperty] public partial string LoadingText { get; set; } = "Reading and verifying package…";
    [ObservableProperty] public partial bool ShowLoading { get; set; }
    [ObservableProperty] public partial string? PackageProblem { get; set; }
    [ObservableProperty] public partial string? PackageProblemName { get; set; }
    [ObservableProperty] public partial bool LoadingVisible { get; set; }
    /// <summary>
    /// With this attribute, each change to FilterState also raises PropertyChanged for
    /// ResultsBadge, so bindings to ResultsBadge re-read it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ResultsBadge))]
    public partial FindingFilterState FilterState { get; set; }
    [ObservableProperty] public partial double RunProgress { get; set; }
    [ObservableProperty] public partial bool IsOpening { get; set; }
    [ObservableProperty] public partial string ChattyStatus { get; set; } = "";
    [ObservableProperty] public partial string ActiveCheckName { get; set; } = "Idle";
    [ObservableProperty] public partial string AdvisoryText { get; set; } = "Nothing flagged yet.";
    [ObservableProperty] public partial string ChattyElapsed { get; set; } = "";
    /// <summary>
    /// The glyph starts at the first entry of ChattySpinner.Glyphs.
    /// </summary>
    [ObservableProperty] public partial string SpinnerGlyph { get; set; } = ChattySpinner.Glyphs[0];
    [ObservableProperty] public partial ProxyRunSnapshot? ExportRun { get; set; }
    /// <summary>
    /// Setting ExportRun leaves this flag unchanged; nothing shown ties the two together, so
    /// callers update both.
    /// </summary>
    [ObservableProperty] public partial bool ShowExportRun { get; set; }
    [ObservableProperty] public partial bool ExportOverlayBand { get; set; }
    [ObservableProperty] public partial bool ExportSlate { get; set; }
    [ObservableProperty] public partial int ExportSlateSeconds { get; set; }
    [ObservableProperty] public partial string ExportSlateExtra { get; set; }
    [ObservableProperty] public partial bool ExportShowSubtitles { get; set; }
    [ObservableProperty] public partial int ExportSubtitleIndex { get; set; }
    [ObservableProperty] public partial string ExportRecipient { get; set; }
    [ObservableProperty] public partial string ExportVersion { get; set; }
    [ObservableProperty] public partial bool ExportWriteManifest { get; set; }
    [ObservableProperty] public partial bool ExportWriteNotes { get; set; }
    [ObservableProperty] public partial bool ExportWriteClean { get; set; }
    [ObservableProperty] public partial int ExportPresetIndex { get; set; }
    [ObservableProperty] public partial bool HasPackages { get; set; }
    [ObservableProperty] public partial bool IsPackageView { get; set; }
    [ObservableProperty] public partial string? PackageViewNote { get; set; }
    [ObservableProperty] public partial bool PackageHasFindings { get; set; }
    [ObservableProperty] public partial bool PackageHasSkipped { get; set; }
    [ObservableProperty] public partial string? PackageSkippedHeader { get; set; }
    /// <summary>
    /// As with the export run, ShowProxyRun and ProxyRunActive are independent of this snapshot and
    /// of each other.
    /// </summary>
    [ObservableProperty] public partial ProxyRunSnapshot? ProxyRun { get; set; }
    [ObservableProperty] public partial bool ShowProxyRun { get; set; }
    [ObservableProperty] public partial bool ProxyRunActive { get; set; }
}
