using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using SelreRa.Core.DCP;
using SelreRa.Core.TimedText;
using IO = System.IO;

namespace SelreRa.DCP.Host.Avalonia;

public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>How long a finished run's results stay up before they give way.</summary>
    public static readonly TimeSpan ResultsHold = TimeSpan.FromSeconds(1);

    private static readonly object ProxyMoveGate = new();

    /// <summary>Notes from the last proxy move.</summary>
    internal static IReadOnlyList<string> ProxyMoveNotes { get; private set; } = Array.Empty<string>();

    /// <summary>Properties whose change notices are held while one package swaps for another.</summary>
    private static readonly HashSet<string> SwapHeld = new(StringComparer.Ordinal)
    {
        nameof(HasPackage), nameof(PackageTitle), nameof(HasPackageType), nameof(HasMetadata),
        nameof(IsPackageOpen), nameof(CanPreview), nameof(CanPlayProxy), nameof(CanRunExport),
        nameof(CanGenerateProxy), nameof(CanTakeNotes), nameof(CanMonitorDiscrete), nameof(HasEssence),
        nameof(HasSound), nameof(HasTimedText), nameof(HasDcnc), nameof(HasDcncErrors),
        nameof(ShowDcncEmpty), nameof(ShowAudioMonitorStatus), nameof(ShowRunMonitor),
        nameof(ShowEmptyState), nameof(ShowNoPackageTitle), nameof(ShowResultsEmpty),
        nameof(ShowResultsRun), nameof(ShowPackageStrip), nameof(LoadingVisible)
    };

    /// <summary>
    /// Named literals let NaN and Infinity values be written to the audio cache and read back;
    /// without this option, serializing them throws.
    /// </summary>
    private static readonly JsonSerializerOptions AudioCacheJson = new()
    {
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    private static readonly string[] SpinFrames = ["⠋", "⠙", "⠹", "⠸", "⠼", "⠴", "⠦", "⠧", "⠇", "⠏"];

    /// <summary>
    /// The first entry is the no-filter choice; the real statuses follow it.
    /// </summary>
    public static readonly string[] NoteStatusChoices = ["Any status", "Open", "Fixed", "Verified", "Won't fix"];

    /// <summary>
    /// As with statuses, the first entry means any severity.
    /// </summary>
    public static readonly string[] NoteSeverityChoices = ["Any severity", "FYI", "Minor", "Major", "Critical"];

    /// <summary>A composition's flavors as one line, e.g. "flavor words · flavor words".</summary>
    internal static string FlavorSummary(DcpBv21Composition c) =>
        string.Join(" · ", (c.Flavors ?? Array.Empty<DcpSmpteFlavor>())
            .Select(f => f.Flavor + " " + f.Words.ToLowerInvariant()));

    /// <summary>
    /// Severity matching ignores case, so "error" and "Error" both match.
    /// </summary>
    internal static bool HasSeverity(DcpCheckResult r, string s) =>
        string.Equals(r.Severity, s, StringComparison.OrdinalIgnoreCase);

    internal static bool IsNote(DcpCheckResult r) =>
        GuidanceService.IsNote(r.CheckName, r.Description, r.Severity);

    private void WatchPlaylistItem(PlaylistItem it) =>
        it.PropertyChanged += OnPlaylistItemEdited;

    /// <summary>The text, or a dash when there is none.</summary>
    internal static string OrDash(string? s) => !string.IsNullOrWhiteSpace(s) ? s : "—";

    private static void AddPart(string? s, List<string> parts)
    {
        // Blank or whitespace-only parts are dropped, so joined output has no empty segments.
        if (!string.IsNullOrWhiteSpace(s)) parts.Add(s);
    }

    /// <summary>A folder path in one comparable form: full, trimmed, no trailing separator.</summary>
    internal static string NormalizeFolder(string? p)
    {
        try
        {
            // GetFullPath throws on malformed input. When it does, the catch still trims the text,
            // so comparisons behave the same either way. A root such as "/" trims down to an empty
            // string.
            return IO.Path.GetFullPath((p ?? "").Trim()).TrimEnd('/', '\\');
        }
        catch
        {
            return (p ?? "").Trim().TrimEnd('/', '\\');
        }
    }

    /// <summary>Outcome of one encode in a batch.</summary>
    private sealed record BatchEncodeResult(bool Ok, bool Cached, string? Error, string? Path)
    {
        /// <summary>
        /// A failed result is never cached and never carries a path.
        /// </summary>
        public static BatchEncodeResult Fail(string why) => new(false, false, why, null);
    }

    /// <summary>An original-version folder a version file points at.</summary>
    private readonly record struct VfOvSource(string Folder, string Name, string Reels);

    /// <summary>Orders names so that embedded numbers compare by value.</summary>
    private sealed class NaturalOrder : IComparer<string>
    {
        public static readonly NaturalOrder Instance = new();

        /// <summary>
        /// Both sides go through Pad before comparing, and null counts as empty, so null and ""
        /// sort as equal.
        /// </summary>
        public int Compare(string? a, string? b) =>
            string.Compare(Pad(a), Pad(b), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Each run of digits is left-padded to ten characters, so "reel2" sorts before "reel10"
        /// because "0000000002" is compared against "0000000010". Runs longer than ten digits are
        /// left as they are, and they then compare as plain text.
        /// </summary>
        private static string Pad(string? s) =>
            Regex.Replace(s ?? "", @"\d+", m => m.Value.PadLeft(10, '0'));
    }

    private sealed record SubtitleChoice(string Label, IReadOnlyList<TimedTextTrack> Tracks);

    /// <summary>Hands proxy progress straight to a callback.</summary>
    private sealed class UiProgress : IProgress<ProxyFrameProgress>
    {
        private readonly Action<ProxyFrameProgress> _report;

        /// <summary>
        /// Report runs the callback on the caller's thread; it does not marshal to the UI thread.
        /// </summary>
        public UiProgress(Action<ProxyFrameProgress> report) { _report = report; }

        public void Report(ProxyFrameProgress value) => _report(value);
    }
}
