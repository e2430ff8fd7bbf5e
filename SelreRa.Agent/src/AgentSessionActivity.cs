using System.Collections.Concurrent;

namespace SelreRa.Agent;

/// <summary>
/// Counts what each session is doing, so the assistant's work is visible
/// rather than indistinguishable from an app that has simply stopped.
///
/// Two sources feed it: a tool call (<c>Begin</c> and <c>End</c>) and a
/// stream (<c>Opened</c> and <c>Closed</c>). The last activity time moves
/// with every call.
/// </summary>
public sealed class AgentSessionActivity
{
    /// <summary>
    /// The clock can be replaced so that idle times and timestamps can be set from outside. Every
    /// stored time is read from it.
    /// </summary>
    public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

    /// <summary>
    /// Keyed by session id compared ordinally, so ids that differ only in case are separate
    /// sessions.
    /// </summary>
    private readonly ConcurrentDictionary<string, State> _m =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Fields change only under a lock on the instance, because one session can run several tool
    /// calls at once.
    /// </summary>
    private sealed class State
    {
        public int InFlight, Calls;
        public string? Tool;
        public DateTime Opened, Last;
    }

    public sealed record Snapshot(
        string Session,
        int InFlight,
        string? CurrentTool,
        DateTime OpenedUtc,
        DateTime LastUtc,
        int Calls);

    /// <summary>
    /// Overwrites any existing state for the session, resetting its counts, in-flight work and open
    /// time.
    /// </summary>
    public void Opened(string session)
    {
        var now = Now();
        _m[session] = new State { Opened = now, Last = now };
    }

    /// <summary>
    /// Removing an unknown session does nothing. A later Begin for the same id starts a fresh
    /// state.
    /// </summary>
    public void Closed(string session) => _m.TryRemove(session, out _);

    public void Begin(string session, string tool)
    {
        // A call can arrive before its stream opens, so the state is created on first use. Its
        // open time is then the first call's time.
        var s = _m.GetOrAdd(session, _ => new State
        {
            Opened = Now(),
        });
        lock (s)
        {
            s.InFlight++;
            s.Calls++;
            s.Tool = tool;
            s.Last = Now();
        }
    }

    public void End(string session)
    {
        // An End for a session already closed or never seen is ignored rather than recreating it.
        if (!_m.TryGetValue(session, out var s)) return;
        lock (s)
        {
            // Clamped rather than trusted: the pairing lives at two call
            // sites and an uncaught error path could pair one begin with two
            // ends. A negative count would report work that is not happening.
            s.InFlight = Math.Max(0, s.InFlight - 1);
            // The tool name shows only the latest Begin, so with two calls in flight it names the
            // most recent one.
            if (s.InFlight == 0) s.Tool = null;
            s.Last = Now();
        }
    }

    public Snapshot? Get(string? session)
    {
        if (session is null || !_m.TryGetValue(session, out var s)) return null;
        // The copy is taken under the lock so its fields come from one moment.
        lock (s) return new Snapshot(session, s.InFlight, s.Tool, s.Opened, s.Last, s.Calls);
    }

    public static string Describe(Snapshot s, DateTime nowUtc)
    {
        if (s.InFlight > 0) return $"working: {s.CurrentTool ?? "a request"}";
        var idle = nowUtc - s.LastUtc;
        // Clamped so that a clock behind LastUtc shows "idle 0 s" rather than a negative time.
        if (idle < TimeSpan.Zero) idle = TimeSpan.Zero;
        // 59 seconds shows "59 s", 90 seconds "1 min", 119 minutes "119 min" and 150 minutes "2
        // h". Every value is truncated, never rounded.
        return "idle " + (idle.TotalSeconds < 60 ? $"{(int)idle.TotalSeconds} s"
            : idle.TotalMinutes < 120 ? $"{(int)idle.TotalMinutes} min"
            : $"{(int)idle.TotalHours} h");
    }
}
