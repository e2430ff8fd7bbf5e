using System.Collections.Generic;
using System.Linq;

namespace SelreRa.Core.Library.Viz;

/// <summary>
/// What the screen reader is told about a running read, and how rarely it is told: once on a
/// stage change and at most once every <see cref="MinSeconds"/> while a stage keeps ticking.
/// The visible rails update on every progress event; the spoken side is deliberately quieter,
/// because an announcement every second would drown the very diagnostic it is there to carry.
/// </summary>
public sealed class StageAnnouncer
{
    /// <summary>How many seconds must pass before an unchanged set of rails is spoken about again.</summary>
    public const double MinSeconds = 10.0;

    /// <summary>
    /// One honest sentence for the set of rails: what is done, what is running and how far it
    /// has got, what stopped.
    /// </summary>
    public static string Sentence(IReadOnlyList<RailView> rails, bool running, bool stalled)
    {
        var bits = new List<string>();
        foreach (var r in rails)
            switch (r.State)
            {
                case RailState.Done: bits.Add(r.Title + " done"); break;
                // A running rail with no known total gets a count with no "of" part, because there
                // is no whole to give.
                case RailState.Running: bits.Add(r.Indeterminate || r.Total <= 0 ? $"{r.Title} running, {r.Done:N0} so far" : $"{r.Title} {r.Done:N0} of {r.Total:N0}"); break;
                case RailState.Stopped: bits.Add($"{r.Title} stopped at {r.Done:N0}"); break;
            }
        string head = running ? stalled ? "Reading, no progress for several seconds" : "Reading" : "Read finished";
        return bits.Count == 0 ? head : head + ": " + string.Join("; ", bits);
    }

    private string _lastKey = "";
    /// <summary>
    /// Negative infinity lets the first call speak even when its key matches the empty starting
    /// key.
    /// </summary>
    private double _lastAt = double.NegativeInfinity;

    /// <summary>
    /// The sentence to speak now, or null when it should not be spoken: nothing has changed and
    /// the last one was less than <see cref="MinSeconds"/> ago. A genuine change (any rail changing state
    /// or stage — i.e. a different stage activated, or a read that just
    /// stopped) is always spoken, because that is the news a blind operator actually needs.
    /// </summary>
    public string? Next(IReadOnlyList<RailView> rails, bool running, bool stalled, double nowSeconds)
    {
        // The key holds each rail's state but not its counts. A rising count alone does not count
        // as a change, so a ticking stage is spoken at most once every MinSeconds.
        string key = string.Join("|", rails.Select(r => r.Key + ":" + (int)r.State)) + "|" + running + "|" + stalled;
        bool changed = key != _lastKey;
        if (!changed && nowSeconds - _lastAt < MinSeconds) return null; // same stage, not time yet
        string s = Sentence(rails, running, stalled);
        // Once past the early return, this condition always holds, so the final return null is
        // never reached.
        if (changed || nowSeconds - _lastAt >= MinSeconds) { _lastKey = key; _lastAt = nowSeconds; return s; }
        return null;
    }
}
