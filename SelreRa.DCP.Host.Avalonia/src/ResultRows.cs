using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using SelreRa.Avalonia.Common;
using SelreRa.Core.DCP;

namespace SelreRa.DCP.Host.Avalonia;

/// <summary>One category of the Checks tab: its header figures and its check rows.</summary>
public sealed partial class CheckCategoryGroup : ObservableObject
{
    public string Key { get; init; } = "";
    public CategoryToggle? Category { get; init; }
    public string Label { get; init; } = "";
    public string CountText { get; init; } = "";
    public string ElapsedText { get; init; } = "";
    public bool IsSlow { get; init; }
    public string? SlowTip { get; init; }
    public int NotPassed { get; init; }
    public string NotPassedTip { get; init; } = "";
    public bool SevError { get; init; }
    public bool SevWarn { get; init; }
    public bool SevInfo { get; init; }
    public bool AllSkipped { get; init; }
    public bool Ran { get; init; }
    public ObservableCollection<CheckItemRow> Checks { get; } = new();

    /// <summary>Told the category key and the new state whenever the group is expanded or collapsed.</summary>
    public Action<string, bool>? OnExpandedChanged { get; init; }

    private bool _isExpanded = true;
    public bool IsExpanded
    {
        get => _isExpanded;
        set { if (SetProperty(ref _isExpanded, value)) OnExpandedChanged?.Invoke(Key, value); }
    }
}

/// <summary>One check of the Checks tab: its toggle, its live state while a run is under way, and its outcome.</summary>
public sealed partial class CheckItemRow : ObservableObject
{
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public string? Tip { get; init; }
    public bool IsSlow { get; init; }
    public string? Coverage { get; init; }

    [ObservableProperty] private bool _isPass;
    [ObservableProperty] private bool _isFail;
    [ObservableProperty] private bool _isWarn;
    [ObservableProperty] private bool _isInfo;
    [ObservableProperty] private bool _isSkipped;
    [ObservableProperty] private bool _isOrphan;
    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private bool _isIndeterminate;
    [ObservableProperty] private string _statusGlyph = "";
    [ObservableProperty] private string _timeText = "";
    [ObservableProperty] private int _findingCount;
    [ObservableProperty] private int _execCount;
    [ObservableProperty] private double _rowProgress;

    /// <summary>Told the check name and the new state when the person flips the toggle.</summary>
    public Action<string, bool>? OnToggle { get; init; }

    private bool _isOn = true;
    public bool IsOn
    {
        get => _isOn;
        set { if (SetProperty(ref _isOn, value)) OnToggle?.Invoke(Name, value); }
    }

    /// <summary>Shows a state decided elsewhere (the selection model) without reporting it back as a toggle.</summary>
    public void SyncIsOn(bool on) => SetProperty(ref _isOn, on, nameof(IsOn));

    /// <summary>The row's look for one outcome: exactly one state flag is set, with its glyph.</summary>
    public void ApplyOutcome(CheckRowOutcome outcome)
    {
        IsPass = outcome == CheckRowOutcome.Pass;
        IsFail = outcome == CheckRowOutcome.Error;
        IsWarn = outcome == CheckRowOutcome.Warning;
        IsInfo = outcome == CheckRowOutcome.Info;
        IsSkipped = outcome == CheckRowOutcome.Skipped;
        IsOrphan = outcome == CheckRowOutcome.Orphan;
        StatusGlyph = outcome switch
        {
            CheckRowOutcome.Pass => "✓",
            CheckRowOutcome.Error => "✕",
            CheckRowOutcome.Warning => "!",
            CheckRowOutcome.Info => "i",
            CheckRowOutcome.Skipped => "—",
            _ => "?",
        };
    }
}

/// <summary>One finding of the Results tab, with the guidance that explains it and the person's review of it.</summary>
public sealed class DcpFindingRow
{
    public DcpFindingRow(string severity, string categoryKey, string checkName, string description,
        string impactLabel, string impactColor, string impactSummary, string meaning, string action,
        bool isFalsePositive, string knownInfo, string asset, bool isNote)
    {
        Severity = severity;
        CategoryKey = categoryKey;
        CheckName = checkName;
        Description = description;
        ImpactLabel = impactLabel;
        ImpactColor = impactColor;
        ImpactSummary = impactSummary;
        Meaning = meaning;
        Action = action;
        IsFalsePositive = isFalsePositive;
        KnownInfo = knownInfo;
        Asset = asset;
        IsNote = isNote;
    }

    public string Severity { get; }
    public string CategoryKey { get; }
    public string CheckName { get; }
    public string Description { get; }
    public string ImpactLabel { get; }
    public string ImpactColor { get; }
    public string ImpactSummary { get; }
    public string Meaning { get; }
    public string Action { get; }
    public bool IsFalsePositive { get; }
    public string KnownInfo { get; }
    public string Asset { get; }
    public bool IsNote { get; }

    /// <summary>The engine's finding this row shows; the key of the person's judgment.</summary>
    public DcpCheckResult? Source { get; init; }

    public FindingReviewState Review { get; } = new();
}

/// <summary>Several findings of one check and kind, shown as one row that lists them.</summary>
public sealed class FindingGroupRow
{
    public FindingGroupRow(IReadOnlyList<DcpFindingRow> items)
    {
        Items = items;
    }

    public IReadOnlyList<DcpFindingRow> Items { get; }
}

/// <summary>One check that did not run, with the reason the engine gave.</summary>
public sealed record SkippedRow(string CategoryKey, string CheckName, string Reason);

/// <summary>One finding as the session log's run summary counts and groups it.</summary>
public sealed record LoggedFinding(string CheckName, string Severity, string Text, bool IsNote);

/// <summary>The view model's diagnostic log: the newest lines, also written to the session log on request.</summary>
public sealed class LogBuffer
{
    private readonly SelreRa.Core.Common.BoundedLog _lines = new(5000);

    /// <summary>Raised on the UI thread after every change; lines may come from any thread.</summary>
    public event Action? Changed;

    public int Count { get { lock (_lines) return _lines.Count; } }

    public void Add(string line, bool toSession)
    {
        lock (_lines) _lines.Add(line);
        if (toSession)
        {
            try { SessionLog.Write(line); } catch { }
        }
        RaiseChanged();
    }

    public void Clear()
    {
        lock (_lines) _lines.Clear();
        RaiseChanged();
    }

    public string Text() { lock (_lines) return _lines.Text(); }

    private void RaiseChanged()
    {
        if (Changed is not { } changed) return;
        if (Dispatcher.UIThread.CheckAccess()) changed();
        else Dispatcher.UIThread.Post(changed);
    }
}

/// <summary>The run summary lines written to the session log at the end of a validation.</summary>
internal static class RunLogDigest
{
    /// <summary>"12.3s", or "—" when the run's duration is not known.</summary>
    public static string Took(TimeSpan? took) =>
        took is { } t ? t.TotalSeconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "s" : "—";

    public static string Counts(IReadOnlyList<LoggedFinding> findings)
    {
        int err = findings.Count(f => Is(f.Severity, "error"));
        int warn = findings.Count(f => Is(f.Severity, "warning"));
        int note = findings.Count(f => f.IsNote && !Is(f.Severity, "error") && !Is(f.Severity, "warning"));
        int info = findings.Count - err - warn - note;
        return err + " error" + (err == 1 ? "" : "s") + ", " + warn + " warning" + (warn == 1 ? "" : "s")
            + ", " + info + " info, " + note + " note" + (note == 1 ? "" : "s");
    }

    /// <summary>One line per check with findings, most serious check first: its counts and its first finding.</summary>
    public static IEnumerable<string> Grouped(IReadOnlyList<LoggedFinding> findings) =>
        findings.GroupBy(f => f.CheckName, StringComparer.Ordinal)
            .OrderBy(g => g.Min(Rank))
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g =>
            {
                var first = g.OrderBy(Rank).First();
                string kind = first.IsNote && Rank(first) == 3 ? "note" : first.Severity.ToLowerInvariant();
                return g.Key + ": " + g.Count() + " × " + kind + " — " + first.Text;
            });

    private static int Rank(LoggedFinding f) =>
        Is(f.Severity, "error") ? 0 : Is(f.Severity, "warning") ? 1 : f.IsNote ? 3 : 2;

    private static bool Is(string? a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}

/// <summary>What a run stopped at its dependency check does to the package strip.</summary>
internal static class DependencyStopRule
{
    /// <summary>
    /// A strip that now belongs to another package (the package changed, or the run was superseded by
    /// opening one) is left alone; otherwise what was there before the run is put back, and a strip that
    /// had nothing but the run's own loading state is cleared.
    /// </summary>
    public static DependencyStopStrip Decide(DcpDependencyStatus status, bool sameSourceStillLoaded,
        bool supersededByPackageChange, bool hadMetadata, bool hadProblem)
    {
        if (!sameSourceStillLoaded || (supersededByPackageChange && IsCancellation(status)))
            return DependencyStopStrip.LeaveAlone;
        if (hadMetadata) return DependencyStopStrip.RestorePackage;
        if (hadProblem) return DependencyStopStrip.RestoreProblem;
        return DependencyStopStrip.Clear;
    }

    public static bool IsCancellation(DcpDependencyStatus status) => status == DcpDependencyStatus.Cancelled;
}
