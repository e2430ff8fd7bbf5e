using System.Globalization;

namespace SelreRa.Core.DCP;

/// <summary>
/// The run page's progress model: what the surface shows (one named check, the elapsed clock, the
/// live hash percent + file) and the completion estimate. It counts COMPLETED checks, and the hash
/// in proportion to its bytes (SPEC §20.5).
/// It is driven only by the wire's notifications and never reads a clock itself. The surface
/// passes one in, and the tests pass their own.
/// </summary>
public sealed class RunProgressModel
{
    /// <summary>a light check's prior duration until measured samples arrive.</summary>
    private const double PriorLightCheckSeconds = 0.06;
    /// <summary>bytes-per-second prior for the hash until measured updates arrive.</summary>
    private const double PriorHashBytesPerSecond = 150_000_000;

    /// <summary>exponential smoothing — light-check samples and hash rate alike.</summary>
    private const double Smoothing = 0.25;

    /// <summary>The wire name of the hash check.</summary>
    public const string HashCheckName = "check_assets_pkl_hash";

    public double StartedAt { get; }
    /// <summary>When the last wire notification arrived (the surface compares it against now for the pulse).</summary>
    public double LastEventAt { get; private set; }

    /// <summary>Check.Total — 0 until a PLAN arrives (the surface shows "getting ready…").</summary>
    public int TotalChecks { get; private set; }
    /// <summary>
    /// Both sets use ordinal comparison, so check names count as distinct only by their exact
    /// characters.
    /// </summary>
    private readonly HashSet<string> _started = new(StringComparer.Ordinal);
    private readonly HashSet<string> _finished = new(StringComparer.Ordinal);

    public int FinishedChecks => _finished.Count;

    // A check that starts before the previous one reported done settles the previous one. The run
    // line follows what's RUNNING now.
    /// <summary>The newest check that has started. Null before the first check starts.</summary>
    public string? CurrentCheck { get; private set; }
    public string? CurrentCategory { get; private set; }
    public double CurrentStartedAt { get; private set; }
    public int CurrentExecution { get; private set; }

    // the hash over the package's FILES, reported live through check_progress
    public long HashTotalBytes { get; private set; }
    public long HashDoneBytes { get; private set; }
    public string? HashFile { get; private set; }
    public long HashFileDone { get; private set; }
    public long HashFileSize { get; private set; }

    /// <summary>True while the hash check is in the middle of a file.</summary>
    public bool IsHashing =>
        HashFile is not null && HashFileDone < HashFileSize && CurrentCheck == HashCheckName;

    /// <summary>The smoothed hash rate.</summary>
    public double HashBytesPerSecond => _hashRate;

    public bool IsComplete { get; private set; }

    // --- the completion estimate: two parts, light checks and the hash --

    // measured, smoothed durations of light checks (the hash excluded from this mean —
    // its seconds are already what its own term estimates; including them would count it twice)
    private double _lightMean = PriorLightCheckSeconds;
    private int _lightSamples = 0;

    // the hash's remaining seconds = remaining bytes / smoothed rate. The rate starts at a prior
    // that the first measured window corrects.
    private double _hashRate = PriorHashBytesPerSecond;
    private long _hashRateBytesAt;
    private double _hashRateTimeAt = -1;

    // how many times each check has started
    private readonly Dictionary<string, int> _execs = new(StringComparer.Ordinal);

    public RunProgressModel(double nowSeconds)
    {
        StartedAt = nowSeconds;
        LastEventAt = nowSeconds;
    }

    /// <summary>Check.Total and the hash's total bytes. Values of zero or less leave the current ones.</summary>
    public void SetPlan(int totalChecks, long hashBytes)
    {
        // Zero or negative values are ignored, so a partial plan can't wipe totals that are
        // already known.
        if (totalChecks > 0) TotalChecks = totalChecks;
        if (hashBytes > 0) HashTotalBytes = hashBytes;
    }

    public void CheckStarted(string name, string category, double now)
    {
        LastEventAt = now;
        // a check that started BEFORE this one and never reported done is settled first. The run
        // line belongs to this one now.
        if (CurrentCheck is { } prev && prev != name) Finish(prev, now);
        _started.Add(name);
        _execs[name] = _execs.TryGetValue(name, out var n) ? n + 1 : 1;
        CurrentCheck = name;
        CurrentCategory = category;
        CurrentStartedAt = now;
        CurrentExecution = _execs[name];
    }

    public void CheckDone(string name, double elapsedSeconds, double now)
    {
        LastEventAt = now;
        // The hash's elapsed time is left out of the light-check mean, because the hash term
        // already estimates it. Smoothing with α = 0.25 gives recent checks the most weight.
        if (name != HashCheckName && elapsedSeconds is >= 0 and < 30)
        {
            // The first sample replaces the prior outright. Samples after that are blended. The
            // 0.005 s floor stops a zero-length check from driving the mean to nothing.
            _lightMean = _lightSamples == 0
                ? Math.Max(0.005, elapsedSeconds)
                : (1 - Smoothing) * _lightMean + Smoothing * Math.Max(0.005, elapsedSeconds);
            _lightSamples++;
        }
    }

    public void HashProgress(string file, long fileDone, long fileSize, long cumulativeDone, double now)
    {
        LastEventAt = now;
        HashFile = file;
        HashFileDone = fileDone;
        HashFileSize = fileSize;
        // Max keeps the cumulative count monotonic, so an out-of-order or repeated update can't
        // lower it.
        HashDoneBytes = Math.Max(HashDoneBytes, cumulativeDone);

        // the rate is updated from windows of at least half a second
        if (_hashRateTimeAt < 0)
        {
            _hashRateTimeAt = now;
            _hashRateBytesAt = HashDoneBytes;
        }
        else
        {
            var dt = now - _hashRateTimeAt;
            if (dt >= 0.5)
            {
                // Example: 75,000,000 bytes over 0.5 s is a rate of 150,000,000 B/s. It is blended
                // at 0.25 with the old rate, so one window moves the rate only a quarter of the
                // way.
                var rate = (HashDoneBytes - _hashRateBytesAt) / dt;
                // A window with no progress, or with negative progress, leaves the rate as it was,
                // so it never drops to zero.
                if (rate > 0) _hashRate = (1 - Smoothing) * _hashRate + Smoothing * rate;
                _hashRateTimeAt = now;
                _hashRateBytesAt = HashDoneBytes;
            }
        }
    }

    public void Complete(double now)
    {
        // The check still running is settled here, since no later start will settle it.
        if (CurrentCheck is { } cur) Finish(cur, now);
        IsComplete = true;
        LastEventAt = now;
        // This makes the stored fraction agree with the 1 that Fraction returns once complete.
        _shownFraction = 1;
    }

    /// <summary>
    /// Finishing is a set add, so a check settled twice still counts once.
    /// </summary>
    private void Finish(string name, double now) => _finished.Add(name);

    /// <summary>The estimated seconds left. This is the remaining light checks at the smoothed mean
    /// plus the remaining hash bytes at the smoothed rate. It is null before a plan arrives.</summary>
    public double? RemainingSeconds(double now)
    {
        if (IsComplete) return 0;
        if (TotalChecks <= 0) return null;
        var planKnown = HashTotalBytes > 0;
        // When the plan carries hash bytes, one of the planned checks is the hash, so it is taken
        // out of the light count. With 12 checks and hash bytes set, 11 are light.
        var lightTotal = TotalChecks - (planKnown ? 1 : 0);
        // The hash is left out here, so a finished hash never counts against the light total.
        var lightFinished = _finished.Count(n => n != HashCheckName);
        var lightWork = Math.Max(0, lightTotal - lightFinished) * _lightMean;
        var hashWork = planKnown
            ? Math.Max(0L, HashTotalBytes - HashDoneBytes) / Math.Max(1.0, _hashRate)
            : 0;
        return lightWork + hashWork;
    }

    private double _shownFraction;

    /// <summary>Elapsed over elapsed plus remaining. The value never moves backwards and stays
    /// at 0.99 or below until the run completes.</summary>
    public double Fraction(double now)
    {
        if (IsComplete) return 1;
        var rem = RemainingSeconds(now);
        // With no plan yet, the last shown fraction is returned unchanged.
        if (rem is null) return _shownFraction;
        var elapsed = Math.Max(0.0, now - StartedAt);
        // If elapsed and remaining are both zero, the fraction is 0, which avoids 0/0.
        var f = elapsed + rem.Value <= 0 ? 0 : elapsed / (elapsed + rem.Value);
        // This is clamped to 0.99 so the bar never reads full before Complete. The Max against the
        // last shown value keeps a rising estimate from pulling the bar back.
        _shownFraction = Math.Max(_shownFraction, Math.Min(0.99, f));
        return _shownFraction;
    }

    /// <summary>The current check's own 0…1 (hash: bytes done of the plan; light checks: none → null).</summary>
    public double? CurrentFraction
    {
        get
        {
            if (CurrentCheck != HashCheckName || HashTotalBytes <= 0) return null;
            return Math.Min(1.0, HashDoneBytes / (double)HashTotalBytes);
        }
    }

    /// <summary>Seconds since the last wire event — the surface's "still working" pulse.</summary>
    public double QuietSeconds(double now) => Math.Max(0, now - LastEventAt);

    /// <summary>A byte count as KB, MB or GB.</summary>
    public static string FormatBytes(long b)
    {
        const double GiB = 1024 * 1024 * 1024.0;
        if (b >= GiB) return (b / GiB).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
        const double MiB = 1024 * 1024.0;
        if (b >= MiB) return (b / MiB).ToString("0", CultureInfo.InvariantCulture) + " MB";
        // Anything under 1 MiB is shown in KB, including values under 1 KB. For example, 512 bytes
        // formats as "1 KB".
        return (b / 1024.0).ToString("0", CultureInfo.InvariantCulture) + " KB";
    }

    /// <summary>m:ss under an hour, h:mm:ss from one — never a bare seconds count.</summary>
    public static string FormatDuration(double seconds)
    {
        if (seconds < 0 || double.IsNaN(seconds) || double.IsInfinity(seconds)) return "--:--";
        // Rounding happens before splitting, so 59.6 s shows as 1:00, not 0:60.
        var t = TimeSpan.FromSeconds(Math.Round(seconds));
        return t.TotalHours >= 1
            ? $"{(int)t.TotalHours}:{t.Minutes:D2}:{t.Seconds:D2}"
            : $"{(int)t.TotalMinutes}:{t.Seconds:D2}";
    }

    /// <summary>Remaining-work text for the run page/taskbar — null when complete.</summary>
    public string? RemainingText(double now)
    {
        if (IsComplete) return null;
        // For the first 3 seconds the text says "estimating…" while the rate and mean are still
        // near their priors.
        if (now - StartedAt < 3) return "estimating…";
        var remaining = RemainingSeconds(now);
        if (remaining is null) return "estimating…";
        // Anything under 45 s reads as under a minute rather than as a ticking m:ss.
        if (remaining < 45)
            return "less than a minute left";
        return "about " + FormatDuration(remaining.Value) + " left";
    }
}
