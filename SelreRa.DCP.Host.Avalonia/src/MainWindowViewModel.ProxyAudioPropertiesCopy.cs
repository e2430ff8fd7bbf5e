/*
 * Holds the bindable state for proxy export and audio loudness analysis as private fields, which
 * the CommunityToolkit.Mvvm source generator turns into public properties that raise change
 * notifications. The busy flags and progress counters also raise notifications for the dependent
 * properties listed on them, so bound labels, percentages and enabled states refresh whenever a
 * flag or counter changes. The Leq (M) and metric text fields start with a dash placeholder until
 * real values are assigned.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using SelreRa.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using SelreRa.Core.Audio;
using SelreRa.DCP;
using SelreRa.Core.Qc;
using HostShell = SelreRa.Avalonia.Common;
using SelreRa.Core.Sequences;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using _HostPlayback = SelreRa.Avalonia.Common.HostPlaybackService;
using AvStorage = Avalonia.Platform.Storage;
using CoreTelecine = SelreRa.Core.TelecineDisplayNormalizer;

namespace SelreRa.DCP.Host.Avalonia;

public partial class MainWindowViewModel : ObservableObject
{

    /// <summary>ProRes sidecar export while a tools job is running.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanGenerateProxy))]
    [NotifyPropertyChangedFor(nameof(CanPlayProxy))]
    [NotifyPropertyChangedFor(nameof(CanPreview))]
    [NotifyPropertyChangedFor(nameof(GenerateProxyLabel))]
    [NotifyPropertyChangedFor(nameof(ToolsJobActive))]
    [NotifyPropertyChangedFor(nameof(ToolsJobLabel))]
    [NotifyPropertyChangedFor(nameof(ToolsJobPercent))]
    private bool _isGeneratingProxy;

    /// <summary>
    /// Changing the progress re-notifies the label and percent properties, so a bound progress
    /// display refreshes on every step and not only when the busy flag flips.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GenerateProxyLabel))]
    [NotifyPropertyChangedFor(nameof(ToolsJobLabel))]
    [NotifyPropertyChangedFor(nameof(ToolsJobPercent))]
    private int _proxyProgress;
    [ObservableProperty] private string _proxyStatus = string.Empty;
    [ObservableProperty] private int _proxyAudioLayoutIndex;

    /// <summary>
    /// Assigning or clearing the analysis result re-notifies HasAudioAnalysis, so anything bound to
    /// it also follows a reset to null.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAudioAnalysis))]
    private AudioAnalysis? _audioAnalysis;
    /// <summary>
    /// Both this busy flag and the progress counter below re-notify AudioAnalyzeLabel, so the label
    /// follows each progress change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AudioAnalyzeLabel))]
    private bool _isAnalyzingAudio;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AudioAnalyzeLabel))]
    private int _audioAnalysisProgress;
    /// <summary>Ready to scan but paused until the first package preview frame appears in the player.</summary>
    [ObservableProperty] private bool _audioAnalysisWaiting;
    [ObservableProperty] private string _audioAnalysisStatus = string.Empty;
    [ObservableProperty] private bool _hasSound;
    /// <summary>
    /// Starts true, so automatic analysis is on by default.
    /// </summary>
    [ObservableProperty] private bool _autoAnalyzeAudio = true;

    /// <summary>
    /// Leq (M) line, e.g. <c>Leq (M) : 85.0 dB ✓ PASS</c>.
    /// </summary>
    [ObservableProperty] private string _leqMText = "Leq (M) : —";
    /// <summary>Hover tooltip on the Leq (M) line.</summary>
    [ObservableProperty] private string _leqMTip = string.Empty;
    /// <summary>
    /// Pass and fail are two separate booleans, so each can drive its own style binding.
    /// </summary>
    [ObservableProperty] private bool _leqMPass;
    [ObservableProperty] private bool _leqMFail;
    /// <summary>Nothing measured yet, or the gate was cleared — the coloured pill is hidden.</summary>
    [ObservableProperty] private bool _leqMInfo;
    /// <summary>Outlined PASS / FAIL pill text.</summary>
    [ObservableProperty] private string _leqMBadge = string.Empty;
    [ObservableProperty] private string _leqMHeadline = string.Empty;
    [ObservableProperty] private string _leqMDelta = string.Empty;
    /// <summary>
    /// A flag kept apart from the delta text, so a view can hide the delta line without testing the
    /// string.
    /// </summary>
    [ObservableProperty] private bool _hasLeqMDelta;
    [ObservableProperty] private string _leqMCite = string.Empty;

    /// <summary>
    /// Each metric starts as an em dash, so the panel shows a placeholder before any result is
    /// formatted into it.
    /// </summary>
    [ObservableProperty] private string _metricIntegrated = "—";
    [ObservableProperty] private string _metricLra = "—";
    [ObservableProperty] private string _metricLeqMValue = "—";
    [ObservableProperty] private string _metricTruePeak = "—";
    [ObservableProperty] private string _metricProgram = "—";
    [ObservableProperty] private string _metricMaxShortTerm = "—";
    [ObservableProperty] private string _metricMaxMomentary = "—";
    [ObservableProperty] private string _metricLeqM10 = "—";
    [ObservableProperty] private string _layoutText = "—";
    /// <summary>
    /// The flag and the note below form a pair, so the note's visibility can be bound to the flag.
    /// </summary>
    [ObservableProperty] private bool _hasLoudnessExtension;
    [ObservableProperty] private string _loudnessExtensionNote = string.Empty;
}
