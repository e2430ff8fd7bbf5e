using System.Text;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using SelreRa.Core;
using SelreRa.Core.DCP;
using SelreRa.Core.Imaging;

namespace SelreRa.DCP.Host.Avalonia;

/// <summary>
/// Row in the playback schedule. JSON keeps identity, source, timing and choices; on-air, drag and
/// proxy state are runtime only.
/// </summary>
public sealed class PlaylistItem : ObservableObject
{
    public PlaylistItemKind Kind { get; init; }

    private string _title = "";
    public string Title { get => _title; set => SetProperty(ref _title, value ?? ""); }

    public string SourcePath { get; init; }

    /// <summary>Built-in test pattern. Editable, and serialized with the row so a
    /// reopened playlist still carries the choice.</summary>
    private SelreRa.Core.Imaging.TestPatterns.Kind _pattern;
    public SelreRa.Core.Imaging.TestPatterns.Kind Pattern
    {
        get => _pattern;
        set
        {
            // Stops when the value is unchanged, so the title and dependants are not raised again
            // for the same pattern.
            if (!SetProperty(ref _pattern, value)) return;
            // Only pattern rows take the pattern name as their title; other kinds keep their own
            // title.
            if (Kind == PlaylistItemKind.Pattern) Title = TestPatterns.DisplayName(value);
            OnPropertyChanged(nameof(DetailLine));
            OnPropertyChanged(nameof(PatternChoice));
        }
    }

    /// <summary>The pattern as a row in the chips bound to it.</summary>
    [JsonIgnore]
    public PatternChoice? PatternChoice
    {
        get
        {
            foreach (var choice in PatternChoices)
                if (choice.Kind == Pattern) return choice;
            return null;
        }
        // A null selection from the chips is ignored, so clearing the selection never changes the
        // stored pattern.
        set { if (value is not null) Pattern = value.Kind; }
    }

    /// <summary>
    /// Every selectable pattern, with its name, taken from the catalogue.
    /// </summary>
    [JsonIgnore]
    public static System.Collections.Generic.IReadOnlyList<PatternChoice> PatternChoices { get; } =
        TestPatterns.Catalog.Select(c => new PatternChoice(c.Item1, c.Item2)).ToList();

    private double _durationMs;
    /// <summary>For timed items — length in milliseconds.</summary>
    public double DurationMs { get => _durationMs; set { if (SetProperty(ref _durationMs, value)) { OnPropertyChanged(nameof(DurationDisplay)); OnPropertyChanged(nameof(DurationSeconds)); } } }

    public const int MinTimedSeconds = 1;
    public const int MaxTimedSeconds = 3600;

    /// <summary>Seconds, 1–3600. Data, not display: a NumericUpDown in time-span
    /// format round-trips through the string and fails to reparse typed text.</summary>
    [JsonIgnore]
    public decimal DurationSeconds
    {
        // Rounds to whole seconds for the spinner, so 1499 ms shows as 1 and 1500 ms as 2.
        get => (decimal)Math.Round(DurationMs / 1000.0);
        // Any typed value is clamped to 1–3600 s before storing, so 0 becomes 1000 ms and 7200
        // becomes 3,600,000 ms.
        set => DurationMs = Math.Clamp((double)value, MinTimedSeconds, MaxTimedSeconds) * 1000.0;
    }
    private bool _isDragging;
    [JsonIgnore]
    public bool IsDragging { get => _isDragging; set => SetProperty(ref _isDragging, value); }

    private bool _dropAbove;
    [JsonIgnore]
    public bool DropAbove { get => _dropAbove; set => SetProperty(ref _dropAbove, value); }

    private bool _dropBelow;
    [JsonIgnore]
    public bool DropBelow { get => _dropBelow; set => SetProperty(ref _dropBelow, value); }

    [JsonIgnore]
    public bool IsTimed => Kind is PlaylistItemKind.Leader or PlaylistItemKind.Black;

    [JsonIgnore]
    public bool IsPattern => Kind == PlaylistItemKind.Pattern;

    public double Fps { get; set; }
    public string Format { get; set; } = "";
    public string Audio { get; set; } = "";
    public bool Encrypted { get; set; }
    /// <summary>
    /// -1 when the row refers to no composition in a package.
    /// </summary>
    public int CplIndex { get; set; } = -1;
    [JsonIgnore] public System.Collections.Generic.IReadOnlyList<string>? PicturePaths { get; init; }
    [JsonIgnore] public System.Collections.Generic.IReadOnlyList<string>? SoundPaths { get; init; }
    public string? CplUuid { get; set; }

    public bool PreflightOk { get; set; } = true;
    public string PreflightNote { get; set; } = "Ready";

    [JsonIgnore]
    public bool PreflightWarn => !PreflightOk;

    private bool _useProxy = true;

    /// <summary>Stored state — the user's preference, regardless of whether a valid proxy exists right now.</summary>
    public bool UseProxy
    {
        get => _useProxy;
        set
        {
            if (SetProperty(ref _useProxy, value))
                OnPropertyChanged(nameof(UseProxyShown));
        }
    }

    /// <summary>Bound by the checkbox — collapses to false when there is no valid proxy, so the box renders
    /// empty. <c>UseProxy</c> keeps the user's stored choice independently of this.</summary>
    [JsonIgnore]
    public bool UseProxyShown
    {
        // Setting writes the stored preference, so ticking the box while no valid proxy exists
        // still records the wish and reads false until a proxy becomes valid.
        get => _useProxy && CanUseProxy;
        set => UseProxy = value;
    }

    /// <summary>
    /// Null or padded input is normalised first; any unrecognised content kind, including empty, is
    /// treated as a feature.
    /// </summary>
    public static PlaylistItemKind KindFor(string contentKind) => (contentKind ?? "").Trim().ToLowerInvariant() switch
    {
        "trailer" or "teaser" => PlaylistItemKind.Trailer,
        "short" => PlaylistItemKind.Short,
        "policy" or "rating" or "advertisement" or "psa" or "transitional" => PlaylistItemKind.Advert,
        _ => PlaylistItemKind.Feature
    };

    private bool _isOnAir;
    /// <summary>True while this item is playing on air.</summary>
    [JsonIgnore] public bool IsOnAir { get => _isOnAir; set => SetProperty(ref _isOnAir, value); }

    private bool _isUpNext;
    /// <summary>True for the item that will play next.</summary>
    [JsonIgnore] public bool IsUpNext { get => _isUpNext; set => SetProperty(ref _isUpNext, value); }

    // ---- proxy status ----
    private PlaylistItemProxyStatus _proxyStatus;
    /// <summary>
    /// Drives all the proxy badges below.
    /// </summary>
    [JsonIgnore] public PlaylistItemProxyStatus ProxyStatus { get => _proxyStatus; set { if (SetProperty(ref _proxyStatus, value)) { OnPropertyChanged(nameof(ProxyInfoVisible)); OnPropertyChanged(nameof(ProxyBadgeText)); OnPropertyChanged(nameof(ProxyStaleVisible)); OnPropertyChanged(nameof(ProxyGeneratingVisible)); OnPropertyChanged(nameof(CanUseProxy)); OnPropertyChanged(nameof(ShowNoProxyYet)); OnPropertyChanged(nameof(UseProxyShown)); } } }

    /// <summary>True for a DCP item with a valid proxy. False lets
    /// <c>UseProxyShown</c> go false.</summary>
    [JsonIgnore] public bool CanUseProxy => ProxyInfoVisible;

    /// <summary>A DCP row whose proxy is neither valid, stale nor being generated.</summary>
    [JsonIgnore] public bool ShowNoProxyYet => IsDcp && !ProxyInfoVisible && !ProxyStaleVisible && !ProxyGeneratingVisible;

    /// <summary>
    /// Both valid states count; only ValidRandomAccess changes the badge text to "PROXY ACTIVE".
    /// </summary>
    [JsonIgnore] public bool ProxyInfoVisible => IsDcp && _proxyStatus is PlaylistItemProxyStatus.Ready or PlaylistItemProxyStatus.Active;
    [JsonIgnore] public string ProxyBadgeText => _proxyStatus == PlaylistItemProxyStatus.Active ? "PROXY ACTIVE" : "PROXY";
    [JsonIgnore] public bool ProxyStaleVisible => IsDcp && _proxyStatus == PlaylistItemProxyStatus.Stale;
    [JsonIgnore] public bool ProxyGeneratingVisible => IsDcp && _proxyStatus == PlaylistItemProxyStatus.Generating;

    [JsonIgnore] public bool IsDcp => Kind is PlaylistItemKind.Feature or PlaylistItemKind.Trailer or PlaylistItemKind.Short or PlaylistItemKind.Advert;

    [JsonIgnore]
    public string KindLabel => Kind switch
    {
        PlaylistItemKind.Feature  => "FEATURE",
        PlaylistItemKind.Trailer  => "TRAILER",
        PlaylistItemKind.Short    => "SHORT",
        PlaylistItemKind.Advert   => "ADVERT",
        PlaylistItemKind.Leader   => "LEADER",
        PlaylistItemKind.Black    => "BLACK",
        PlaylistItemKind.Pattern  => "PATTERN",
        _                         => Kind.ToString().ToUpperInvariant()
    };

    private int _cue;
    [JsonIgnore]
    public string CueDisplay => _cue > 0 ? _cue.ToString("00") : "";

    private double _startMs;
    [JsonIgnore]
    public string StartDisplay => Hms(_startMs);

    public void SetCue(int cue, double startMs)
    {
        // Each part raises its own change only when it differs, so re-applying the same cue and
        // start does not refresh the row.
        if (_cue != cue) { _cue = cue; OnPropertyChanged(nameof(CueDisplay)); }
        if (_startMs != startMs) { _startMs = startMs; OnPropertyChanged(nameof(StartDisplay)); }
    }

    private static string Hms(double ms)
    {
        // Negative starts clamp to zero. Hours are written from TotalHours, so 90,000,000 ms reads
        // "25:00:00" rather than wrapping at a day.
        var ts = TimeSpan.FromMilliseconds(Math.Max(0, ms));
        return ((int)ts.TotalHours).ToString("00") + ts.ToString(@"\:mm\:ss");
    }

    [JsonIgnore]
    public string KindIconData => Kind switch
    {
        PlaylistItemKind.Black    => "M3 3h10v10H3z",
        PlaylistItemKind.Pattern  => "M2 3h2v10H2zM5 3h2v10H5zM8 3h2v10H8zM11 3h3v10h-3z",
        PlaylistItemKind.Leader   => "M8 1.5a6.5 6.5 0 1 0 0 13 6.5 6.5 0 0 0 0-13zm0 1.5a5 5 0 0 1 5 5H8z",
        _                         => "M2 2h12v12H2zm1.5 1.5v2h2v-2zm0 3.5v2h2v-2zm0 3.5v1.5h2V10.5zm7-7v2h2v-2zm0 3.5v2h2v-2zm0 3.5v1.5h2V10.5zM6.5 3.5v9h3v-9z"
    };

    [JsonIgnore]
    public string DurationDisplay
    {
        get
        {
            // Zero or negative length, as on an untimed row, shows a placeholder instead of
            // "00:00:00".
            if (DurationMs <= 0) return "--:--:--";
            var ts = TimeSpan.FromMilliseconds(DurationMs);
            return ((int)ts.TotalHours).ToString("00") + ts.ToString(@"\:mm\:ss");
        }
    }

    [JsonIgnore]
    public string DetailLine => Kind switch
    {
        // A pattern has no frame rate, no format, no audio — the name is the whole story.
        PlaylistItemKind.Pattern => "",
        PlaylistItemKind.Black  => "",
        PlaylistItemKind.Leader => "",
        _ => JoinParts(Fps > 0 ? $"{Fps:F3} fps" : null, Format, Audio)
    };

    private static string JoinParts(params string?[] parts)
    {
        var sb = new StringBuilder();
        foreach (var p in parts)
        {
            // Skipping blanks before the separator check keeps the output free of leading or
            // doubled " · ".
            if (string.IsNullOrWhiteSpace(p)) continue;
            if (sb.Length > 0) sb.Append(" · ");
            sb.Append(p);
        }
        return sb.ToString();
    }
}

/// <summary>One entry of the pattern chips.</summary>
public sealed record PatternChoice(SelreRa.Core.Imaging.TestPatterns.Kind Kind, string Name)
{
    public override string ToString() => Name;
}
