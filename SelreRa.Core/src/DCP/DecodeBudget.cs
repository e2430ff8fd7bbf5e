namespace SelreRa.Core.DCP;

/// <summary>
/// Schedules the decode engine's <b>own</b> work around live playback, so preview plays back
/// smoothly while QC keeps running at full speed whenever nothing is playing. Two gates:
///
/// <list type="bullet">
///   <item><b>In-flight decodes.</b> They yield at frame boundaries on
///         <see cref="ShouldYield"/> (or park in <see cref="WaitForQuiet"/>), so the worst cost
///         of yielding is one frame.</item>
///   <item><b>Admission.</b> New encodes wait on <see cref="WaitForTurnAsync"/> instead:
///         only <see cref="Allowed"/> workers run while a player is live, everyone else
///         waits until playback ends.</item>
/// </list>
/// </summary>
public static class DecodeBudget
{
    /// <summary>How long after the last decode activity the machine is still treated as
    /// "playing".</summary>
    public static int QuietMs { get; set; } = 800;

    /// <summary>Master switch for admission limiting. Off = <see cref="Allowed"/> always
    /// returns the configured worker count.</summary>
    public static bool Enabled { get; set; } = true;

    // Tick counter instead of DateTime.UtcNow: this value is read from every decoder on
    // every poll/frame, so it stays a plain long with no lock and no allocation.
    private static long _lastActiveTick = long.MinValue / 2;

    /// <summary>Record decode activity (a new job started / a stage boundary). Keeps the
    /// post-activity window from expiring.</summary>
    public static void NoteActivity() =>
        Volatile.Write(ref _lastActiveTick, Environment.TickCount64);

    /// <summary>True while decodes should back off: a player is live, or activity is
    /// recent enough that playback may just have ended. Cheap enough to read on every loop
    /// iteration.</summary>
    public static bool ShouldYield =>
        PlaybackActive || Environment.TickCount64 - Volatile.Read(ref _lastActiveTick) < QuietMs;

    /// <summary>Park until decodes may resume. Bounded sleeps rather than an event so the gate
    /// needs no teardown ordering between viewports and decode jobs.
    /// <paramref name="waiting"/> reports transitions into/out of the wait so the UI can say
    /// "waiting on playback" instead of showing a frozen progress bar.</summary>
    public static void WaitForQuiet(CancellationToken ct, Action<bool>? waiting = null)
    {
        // The waiting callback fires at most once on entry and once on exit, and only if the gate
        // was closed at the first check; an immediate pass reports nothing.
        var notified = false;
        while (ShouldYield)
        {
            if (!notified) { notified = true; waiting?.Invoke(true); }
            // Cancellation is checked once per 100 ms sleep, so a cancel takes effect within about
            // one sleep; on cancellation the false callback is not sent.
            ct.ThrowIfCancellationRequested();
            Thread.Sleep(100);
        }
        if (notified) waiting?.Invoke(false);
    }

    // ---------- player liveness ----------

    private static int _playbackHolds;

    /// <summary>True while an in-app player viewport is alive.</summary>
    public static bool PlaybackActive => Volatile.Read(ref _playbackHolds) > 0;

    /// <summary>Take a playback hold for the lifetime of the returned handle. The player
    /// takes a hold while its viewport is alive; releasing is idempotent, so a disposed
    /// viewport never leaves a hold behind.</summary>
    public static IDisposable HoldForPlayback()
    {
        // Noting activity before the hold exists keeps ShouldYield true even for a player that
        // opens and closes at once, so decodes still back off for QuietMs afterwards.
        NoteActivity();
        // Only the 0→1 transition notifies ThreadPrecedence; nested holds from several viewports
        // just bump the count.
        if (Interlocked.Increment(ref _playbackHolds) == 1)
            ThreadPrecedence.SetPlaybackActive();
        return new Hold();
    }

    private sealed class Hold : IDisposable
    {
        private int _released;
        public void Dispose()
        {
            // The exchange makes the first Dispose the only one that decrements, so the hold count
            // cannot go negative from a repeated dispose.
            if (Interlocked.Exchange(ref _released, 1) != 0) return;   // double-dispose safe
            NoteActivity();
            // Only the last hold going away notifies ThreadPrecedence, which then reads
            // PlaybackActive as false.
            if (Interlocked.Decrement(ref _playbackHolds) == 0)
                ThreadPrecedence.SetPlaybackActive();
        }
    }

    // ---------- admission ----------

    /// <summary>Workers that may keep encoding while a player is live — an eighth of the
    /// cores, never fewer than 1 nor more than 3. The operator's configured count still
    /// caps it.</summary>
    public static int WorkersWhilePlaying(int cores) => Math.Clamp(cores / 8, 1, 3);

    /// <summary>How many of the configured workers may encode right now. Pure function of the
    /// two inputs so the admission arithmetic is directly testable.</summary>
    public static int Allowed(int workers, int cores)
        => (Enabled && PlaybackActive) ? Math.Min(workers, WorkersWhilePlaying(cores)) : workers;

    /// <summary>Wait until this (0-based) worker may encode — immediate whenever playback is
    /// idle. Returns elapsed ms spent waiting.</summary>
    public static async Task<long> WaitForTurnAsync(int worker, int workers, CancellationToken ct)
    {
        // Fast path with no timing when the worker is already admitted; with playback idle Allowed
        // returns workers, so every valid index passes.
        if (worker < Allowed(workers, Environment.ProcessorCount)) return 0;
        var t0 = Environment.TickCount64;
        // Allowed is re-read on every poll, so a worker is released within about 50 ms of the
        // player closing. Example: 16 cores and 8 workers while playing gives Allowed = min(8,
        // clamp(2,1,3)) = 2, so workers 0 and 1 run and 2..7 wait.
        while (worker >= Allowed(workers, Environment.ProcessorCount))
            await Task.Delay(50, ct).ConfigureAwait(false);
        return Environment.TickCount64 - t0;
    }
}
