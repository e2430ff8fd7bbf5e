using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using SelreRa.Core.Audio;
using SelreRa.Core.DCP;

namespace SelreRa.DCP.Host.Avalonia;

/// <summary>
/// View-model surface for the shell status bar and workspace chrome.
/// </summary>
public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>Selected loudness standard index.</summary>
    [ObservableProperty]
    private int _loudnessStandardIndex = (int)LoudnessStandard.Atsc;

    /// <summary>Total audio tracks of the active package (drives VU face / MCh).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AudioMonitorStatus))]
    [NotifyPropertyChangedFor(nameof(ShowAudioMonitorStatus))]
    [NotifyPropertyChangedFor(nameof(IsDiscreteActive))]
    [NotifyPropertyChangedFor(nameof(CanMonitorDiscrete))]
    private int _audioChannelCount = 6;

    /// <summary>Show the N-channel discrete strip in place of the LRG VU.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AudioMonitorStatus))]
    [NotifyPropertyChangedFor(nameof(IsDiscreteActive))]
    private bool _monitorDiscrete = true;

    /// <summary>Animated glyph in the centre disc of the proxy HUD ring.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GenerateProxyLabel))]
    private string _proxySpinnerGlyph = "";

    /// <summary>One-line encode detail under the ring (e.g. <c>1/8 · 2K · 24 fps</c>).</summary>
    [ObservableProperty]
    private string _proxyEncodeLine = "";

    /// <summary>Last export output directory (persisted).</summary>
    [ObservableProperty]
    private string _exportOutputPath = "";

    /// <summary>Last watermark line (persisted).</summary>
    [ObservableProperty]
    private string _exportWatermarkText = "FOR REVIEW ONLY";

    /// <summary>Export identity flag for the next export (persisted intent).</summary>
    [ObservableProperty]
    private bool _exportShowIdentity;

    /// <summary>Export timecode flag for the next export (persisted intent).</summary>
    [ObservableProperty]
    private bool _exportShowTimecode = true;

    /// <summary>Export watermark flag for the next export (persisted intent).</summary>
    [ObservableProperty]
    private bool _exportShowWatermark;

    /// <summary>Export provenance flag for the next export (persisted intent).</summary>
    [ObservableProperty]
    private bool _exportShowProvenance;

    /// <summary>Export resolution index for the next export (persisted intent).</summary>
    [ObservableProperty]
    private int _exportResIndex;

    /// <summary>Export progress as 0-100.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ToolsJobLabel))]
    [NotifyPropertyChangedFor(nameof(ToolsJobPercent))]
    private int _exportProgress;

    /// <summary>Single-line description of an in-flight or just-finished export.</summary>
    [ObservableProperty]
    private string _exportStatus = "";

    /// <summary>True while the export pipeline is running.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRunExport))]
    [NotifyPropertyChangedFor(nameof(ToolsJobActive))]
    [NotifyPropertyChangedFor(nameof(ToolsJobLabel))]
    [NotifyPropertyChangedFor(nameof(ToolsJobPercent))]
    private bool _isExporting;

    /// <summary>Path of the most recently written export, or <see langword="null"/> if none.</summary>
    [ObservableProperty]
    private string? _lastExportedPath;

    /// <summary>Last export status/destination path (green status rail).</summary>
    [ObservableProperty]
    private string? _exportStatusMessage;

    /// <summary>True after a successful export completes.</summary>
    [ObservableProperty]
    private bool _exportOk;

    /// <summary>Installed dependency version, or <see langword="null"/> when missing.</summary>
    [ObservableProperty]
    private string? _depVersion;

    /// <summary>True while the first dependency probe is in flight.</summary>
    [ObservableProperty]
    private bool _isDepChecking = true;

    /// <summary>One-line message for the Dependencies panel.</summary>
    [ObservableProperty]
    private string? _depMissingMessage;

    /// <summary>Parsed package title (strict ISDCF title prefix, raw when unparsed).</summary>
    [ObservableProperty]
    private string? _packageTitle;

    /// <summary>
    /// Ordered, classified title segments for the rich title render;
    /// empty when the title is not a parsed convention.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PackageTitleTip))]
    private IReadOnlyList<IsdcfNameSegment> _packageTitleSegments = System.Array.Empty<IsdcfNameSegment>();

    /// <summary>
    /// Raw full package title for the title chrome, or
    /// <see langword="null"/> when no package is mounted.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPackageFullTitle))]
    [NotifyPropertyChangedFor(nameof(PackageTitleWeight))]
    private string? _packageFullTitle;

    /// <summary>Film title chosen from the resolution ladder.</summary>
    [ObservableProperty]
    private string? _filmTitle;

    /// <summary>Human label for the film title source (title pill).</summary>
    [ObservableProperty]
    private string? _filmTitleSource = "Title";

    /// <summary>Tooltip detail for the title pill.</summary>
    [ObservableProperty]
    private string? _filmTitleTip = "Film title resolver: package title";

    /// <summary>Asset stats line (<c>12 assets · 23.98 fps</c>).</summary>
    [ObservableProperty]
    private string? _packageStats = "";

    /// <summary>Transport / version row under the title.</summary>
    [ObservableProperty]
    private string? _packageTypeChip = "—";

    /// <summary>True when the mounted package is encrypted.</summary>
    [ObservableProperty]
    private bool _isEncrypted;
}
