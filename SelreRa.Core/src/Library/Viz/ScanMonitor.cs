using System;
using System.Collections.Generic;

namespace SelreRa.Core.Library.Viz;

/// <summary>
/// The operator's window on a read: which stages have reported, how far each one has run, and
/// whether the walker has gone quiet. It does not throw a finished stage away: a stage keeps the
/// count it last reached, and the rail stays full and marked "done" until the walker actually
/// reports a different stage or stops.
///
/// <para>This type never looks at the clock itself. Every method that needs one takes it as an
/// argument (or as a constructor function), so the tests drive time by hand and a stall is proved
/// rather than waited for.</para>
/// </summary>
public sealed class ScanMonitor
{
    // ---- public surface -----------------------------------------------------------------

    /// <summary>
    /// How long the read must sit with nothing new before <see cref="Stalled"/> turns on.
    /// Five seconds is long enough that a slow optical drive's seek does not light the warning,
    /// and short enough that a real hang is the first thing the operator sees.
    /// </summary>
    public const double StallSeconds = 5.0;

    /// <summary>
    /// Below this much of a stage's work there is no estimate at all, because a three second
    /// scan guessed at twelve seconds left (and back up to thirty) looks like a tool that does
    /// not know what it is doing: it is still being careful.
    /// </summary>
    public const double EtaMinFraction = 0.02;

    /// <summary>
    /// One rate longer than this many times another is not "20 seconds to go"; it is a guess
    /// wearing a number, so the estimate is stated as a range instead.
    /// </summary>
    public const double WideRatio = 3.0;

    /// <summary>The minimum number of items a stage must have handled before any estimate is given.</summary>
    public const int EtaMinItems = 20;

    private readonly Func<double> _now;
    private readonly object _gate = new object();
    private readonly Dictionary<string, Rail> _rails = new Dictionary<string, Rail>();

    private bool _running;
    private bool _cancelled;
    private bool _ever;
    private string? _current;
    private string? _lastStage;
    private double _lastProgress;
    private double _began;
    private double _ended;
    private string _nowReading = "";

    public ScanMonitor(Func<double> nowSeconds) => _now = nowSeconds;

    /// <summary>True while a read is running: the one time the numbers are still alive.</summary>
    public bool Running { get { lock (_gate) return _running; } }

    /// <summary>
    /// True once a read has run at all, even a cancelled one. This is what lets the review line
    /// say "interrupted" for a read that was stopped, instead of sounding as if it was aborted
    /// by a fault.
    /// </summary>
    public bool EverRan { get { lock (_gate) return _ever; } }

    /// <summary>The single most recent thing reported, whatever its stage; "" when unknown.</summary>
    public string NowReading { get { lock (_gate) return _nowReading; } }

    /// <summary>
    /// Start a fresh read: forget the previous one, clear every rail, and set the clock.
    /// </summary>
    public void Begin()
    {
        lock (_gate)
        {
            _rails.Clear();
            _running = true;
            _cancelled = false;
            _ever = true;
            _current = null;
            _lastStage = null;
            _nowReading = "";
            // The stall clock starts from Begin, so a walker that never reports still shows as
            // stalled after StallSeconds.
            _began = _lastProgress = _now();
        }
    }

    /// <summary>
    /// Accept one progress event. A new stage becomes the current one and every older stage is
    /// marked finished; a repeated event for the same stage just advances that stage's count.
    /// While no read is running this does nothing at all, so a late event from an aborted walker
    /// cannot move the displayed numbers or extend the clock.
    /// </summary>
    public void Event(string stage, long done, long total, string detail)
    {
        lock (_gate)
        {
            // This guard lets the late event be dropped before any rail is created or the clock is
            // read.
            if (!_running) return;
            double now = _now();
            Rail rail;
            bool isNew = !_rails.TryGetValue(stage, out rail);
            if (isNew)
            {
                rail = new Rail { Seen = true, Start = now };
                _rails[stage] = rail;
                // Reaching a new stage counts as progress, so the stall clock restarts even when
                // the new stage's count is zero.
                _lastProgress = now;
                // Entering a stage finishes every stage entered before it: in practice this is
                // "the walker moved on".
                foreach (var r in _rails.Values)
                    if (!ReferenceEquals(r, rail)) r.Finished = true;
            }
            else if (done > rail.Done || _lastStage != stage)
                // Movement of any kind - more items, or the stage changing - is life, so the
                // clock that drives the stall warning restarts. A repeated event with the same
                // count for the same stage does not: only time passing makes it wrong.
                _lastProgress = now;
            rail.Done = done;
            rail.Total = total;
            _lastStage = stage;
            _current = stage;
            if (!string.IsNullOrEmpty(detail)) _nowReading = detail;
            // A sample of progress, oldest trimmed away, so the rate used for the estimate is a
            // recent one and a fast start does not dress up a slow drive as "20 seconds left".
            rail.Samples.Enqueue((now, done));
            // The count guard keeps the newest sample even when it is more than 60 s old, so Eta
            // always has a window to measure from.
            while (rail.Samples.Count > 1 && now - rail.Samples.Peek().Item1 > 60.0)
                rail.Samples.Dequeue();
        }
    }

    /// <summary>
    /// End the read. A normal end finishes every rail (they all read as complete); a cancelled
    /// one leaves each stage exactly where it had got to, marked as stopped, so the operator sees
    /// the read stop rather than pretend it finished.
    /// </summary>
    public void End(bool cancelled)
    {
        lock (_gate)
        {
            // A second End, or an End with no Begin, does nothing, so the first end time and
            // cancel flag are kept.
            if (!_running) return;
            _running = false;
            _cancelled = cancelled;
            _ended = _now();
            // On cancel the rails are left unfinished. Rails then shows each one as Stopped at its
            // last count, because _running is now false.
            if (!cancelled)
                foreach (var rail in _rails.Values)
                    rail.Finished = true;
            // The last detail is cleared at the end so that NowReading does not go on naming a
            // file after the read has stopped.
            _nowReading = "";
        }
    }

    /// <summary>How long since the last progress event; 0 while no read is running.</summary>
    public double SecondsSinceProgress { get { lock (_gate) return _running ? System.Math.Max(0, _now() - _lastProgress) : 0; } }

    /// <summary>True when a running read has gone longer than <see cref="StallSeconds"/> with nothing new.</summary>
    public bool Stalled => SecondsSinceProgress >= StallSeconds;

    /// <summary>The sentence the UI shows with the stall bar, or null while there is nothing to say.</summary>
    public string? StallText
    {
        get
        {
            double s = SecondsSinceProgress;
            return s < StallSeconds ? null : $"No progress for {s:0} s. The drive may be slow or the next file large; nothing is hidden: the last count above is the true one.";
        }
    }

    /// <summary>
    /// One rail per stage in the pipeline, in pipeline order; the file details stage only once it
    /// has reported. This is the single source of truth the UI draws from, so the screen and the
    /// status line can never disagree about what is done, what is running, or what is stopped. A
    /// stage that has not reported yet is <see cref="RailState.Waiting"/>.
    /// </summary>
    public IReadOnlyList<RailView> Rails()
    {
        lock (_gate)
        {
            var list = new List<RailView>();
            double now = _now();
            foreach (var s in Order)
            {
                // The details stage only gets a rail once it has reported, so reads that never
                // enter it show just four rails.
                if (s.Id == "details" && !_rails.ContainsKey("details")) continue;
                if (!_rails.TryGetValue(s.Id, out var r))
                {
                    list.Add(new RailView(s.Id, s.Title, _ever ? RailState.Waiting : RailState.Waiting, 0, 0, false, null));
                    continue;
                }
                var state = r.Finished ? RailState.Done : _running ? RailState.Running : RailState.Stopped;
                var eta = state == RailState.Running ? Eta(r, now) : null;
                // A rail is indeterminate when its total is not known yet. A finished rail is
                // never shown as indeterminate.
                list.Add(new RailView(s.Id, s.Title, state, r.Done, r.Total, r.Total <= 0 && state != RailState.Done, eta));
            }
            return list;
        }
    }

    /// <summary>
    /// How long the current stage has left, from how fast it has been moving recently. Returns
    /// null while it would be a guess: too little done so far, the total unknown, or the stage
    /// already complete. When the recent rate has dropped to nothing, only a lower bound is
    /// given. Once the recent rate and the whole stage's rate disagree by more than
    /// <see cref="WideRatio"/> times, the estimate is returned as a <see cref="EtaView"/> marked
    /// Wide, which the UI and <see cref="EtaText"/> both render as a range rather than a single number.
    /// </summary>
    private static EtaView? Eta(Rail r, double now)
    {
        // An estimate needs a known total, at least EtaMinItems done, at least EtaMinFraction of
        // the total done, and work still left. For example, with a total of 10,000 nothing is
        // shown until 200 items are done, because 2% outweighs the 20-item floor.
        if (r.Total <= 0 || r.Done < EtaMinItems || r.Done < r.Total * EtaMinFraction || r.Done >= r.Total)
            return null;
        double elapsed = now - r.Start;
        if (elapsed <= 0) return null;
        double all = r.Done / elapsed;                // the whole-stage rate
        double remaining = r.Total - r.Done;
        // The oldest sample still queued marks the start of the recent window. Samples older than
        // 60 s are trimmed on each event, but one is always kept, so the window can span more than
        // a minute after a long gap.
        var oldest = r.Samples.Count > 0 ? r.Samples.Peek() : (r.Start, 0L);
        double window = now - oldest.Item1;
        // A window of a second or less gives too few items to make a rate, so the whole-stage rate
        // stands in for the recent one.
        double recent = window > 1.0 ? (r.Done - oldest.Item2) / window : all;
        // The recent rate is zero, so no upper bound can be worked out. The whole-stage rate gives
        // a floor, and the infinite high end is what EtaText reads as "at least".
        if (recent <= 0) return new EtaView(remaining / all, double.PositiveInfinity, true);
        // The two rates are compared as a ratio of faster to slower. For example, recent 2/s
        // against all 10/s gives 5, which is over WideRatio, so a range is shown.
        bool wide = System.Math.Max(recent, all) / System.Math.Min(recent, all) > WideRatio;
        double lowSec = remaining / System.Math.Max(recent, all);  // the faster of the two rates: the low end
        double highSec = remaining / System.Math.Min(recent, all); // the slower: the high end
        // When the rates agree, the bounds come from the whole-stage rate alone, spread by -20%
        // and +25%. With 1,000 left at 10/s that is 80 s to 125 s, and EtaText shows the midpoint
        // of about 103 s.
        if (!wide) return new EtaView(remaining / all * 0.8, remaining / all * 1.25, false);
        return new EtaView(lowSec, highSec, true);
    }

    /// <summary>
    /// Render an <see cref="EtaView"/> as the one sentence the UI shows under a stage's bar. The
    /// word "estimate" stays in every form: these are extrapolations from a recent rate, and a
    /// number with no such word in front of it reads as a promise.
    /// </summary>
    public static string EtaText(EtaView e)
    {
        if (double.IsInfinity(e.HighSeconds)) return "an estimate: at least " + D(e.LowSeconds) + ", the rate has dropped";
        return e.Wide ? $"an estimate: between {D(e.LowSeconds)} and {D(e.HighSeconds)} (the rate varies a lot)" : "an estimate: about " + D((e.LowSeconds + e.HighSeconds) / 2);
        // Never below one second, so "0 s" never appears beside work still running.
        static string D(double s) => s < 90 ? $"{System.Math.Max(1, System.Math.Round(s)):0} s"
            : s < 5400 ? $"{System.Math.Round(s / 60):0} min" : $"{s / 3600:0.0} h";
    }

    // ---- internals ----------------------------------------------------------------------

    /// <summary>The stage names that matter, in the order the read walks them.</summary>
    private static readonly (string Id, string Title)[] Order =
    {
        ("scan", "Reading folders"), ("sign", "Fingerprinting"), ("details", "Reading file details"),
        ("pairs", "Finding relatives"), ("groups", "Grouping and ranking"),
    };

    /// <summary>Mutable per-rail state, owned by the monitor and never handed out.</summary>
    private sealed class Rail
    {
        public bool Seen;
        public long Done;
        public long Total;
        public double Start;
        public bool Finished;
        public readonly Queue<(double, long)> Samples = new Queue<(double, long)>();
    }
}
