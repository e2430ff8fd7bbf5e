using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SelreRa.Core.DCP;

namespace SelreRa.Agent;

/// <summary>
/// One validation run the agent kicked off. Long-running work is modelled as a
/// job: the client starts it, polls its state and progress, and may cancel it.
/// A job is either a detached <see cref="ValidationSession"/> run or a run in
/// the app.
///
/// At most one validation job runs at a time; see <see cref="AgentJobManager"/>.
/// </summary>
public sealed class AgentJob
{
    internal AgentJob(string id, string kind, ValidationRequest request, CancellationTokenSource cts)
    {
        Id = id;
        Kind = kind;
        Request = request;
        Cts = cts;
        StartedUtc = DateTime.UtcNow;
    }

    public string Id { get; }
    public string Kind { get; }

    /// <summary>
    /// The request the run is reported against. For a run in the app this is
    /// replaced by the <b>effective</b> request once the app has started it.
    /// </summary>
    public ValidationRequest Request { get; internal set; }

    /// <summary>
    /// True when the run happens in the app, false when it is a detached
    /// <see cref="ValidationSession"/>.
    /// </summary>
    public bool InApp { get; internal set; }

    public DateTime StartedUtc { get; }

    internal CancellationTokenSource Cts { get; }
    internal Task<ValidationOutcome> Task { get; set; } = null!;

    public AgentJobState State
    {
        get
        {
            // Order matters: Result is read only after cancel and fault are ruled out, since
            // reading it on those would throw.
            if (!Task.IsCompleted) return AgentJobState.Running;
            if (Task.IsCanceled) return AgentJobState.Cancelled;
            if (Task.IsFaulted) return AgentJobState.Failed;

            // A finished task can still carry a cancelled or failed outcome, so the outcome kind
            // decides, not the task status.
            return Task.Result.Kind switch
            {
                ValidationOutcomeKind.Completed => AgentJobState.Completed,
                ValidationOutcomeKind.Cancelled => AgentJobState.Cancelled,
                _ => AgentJobState.Failed,
            };
        }
    }

    /// <summary>0..1 — result groups over groups discovered, once the parse is done.</summary>
    public double Progress
    {
        get
        {
            if (State == AgentJobState.Completed) return 1.0;

            // The GUI runner reports a real fraction; the detached session does not.
            var app = Volatile.Read(ref _appFraction);
            // Any app report, even 0, takes precedence over the group counts, which stay unused
            // for app runs.
            if (app >= 0) return Math.Min(1.0, app);

            // Before discovery the denominator is 0, so progress stays 0 instead of dividing by
            // zero; e.g. 3 of 12 groups done gives 0.25.
            return _discovered <= 0 ? 0.0 : Math.Min(1.0, _completed / (double)_discovered);
        }
    }

    internal void OnAppProgress(double fraction, string? text)
    {
        // Clamped so a runner reporting outside 0..1 cannot push progress out of range or back to
        // the unset -1.
        Volatile.Write(ref _appFraction, Math.Clamp(fraction, 0, 1));
        if (!string.IsNullOrWhiteSpace(text)) _lastStep = text;
    }

    private int _discovered;
    private int _completed;
    private volatile string? _lastStep;

    /// <summary>
    /// -1 until the runner reports; then a 0..1 fraction.
    /// </summary>
    private double _appFraction = -1.0;

    public string? Message
    {
        get
        {
            // While running or after a fault or cancel, the last reported step is the only message
            // available.
            if (!Task.IsCompletedSuccessfully) return _lastStep;
            return Task.Result.Message ?? Task.Result.Verdict.Headline;
        }
    }

    /// <summary>The finished outcome, or null while the job is still running.</summary>
    public ValidationOutcome? Outcome => Task.IsCompletedSuccessfully ? Task.Result : null;

    internal void OnProgress(DcpProgressEvent e)
    {
        switch (e.Kind)
        {
            case DcpProgressKind.ChecksDiscovered:
                // A missing list counts as 0 groups, which keeps progress at 0 until groups finish
                // and a later discovery arrives.
                _discovered = e.DiscoveredChecks?.Count ?? 0;
                break;
            case DcpProgressKind.CheckDone:
                // Incremented atomically because group completions may be reported from several
                // threads.
                Interlocked.Increment(ref _completed);
                break;
            case DcpProgressKind.CheckStarted:
                _lastStep = "Running " + e.Text;
                break;
            case DcpProgressKind.LogLine:
                _lastStep = e.Text;
                break;
        }
    }
}

/// <summary>
/// The agent's in-flight validations. At most one <b>validation</b> job runs at
/// a time; a second start is refused until the first one has finished.
/// </summary>
public sealed class AgentJobManager
{
    private readonly object _gate = new();
    private readonly List<AgentJob> _jobs = new();

    /// <summary>Finished jobs are retained this long so the client can fetch the result.</summary>
    public const int KeepFinished = 8;

    /// <summary>The kind subject to the one-at-a-time rule.</summary>
    public const string ValidationKind = "validation";

    /// <summary>A snapshot of every known job, oldest first.</summary>
    public IReadOnlyList<AgentJob> All
    {
        get { lock (_gate) return _jobs.ToList(); }
    }

    public AgentJob? Get(string id)
    {
        lock (_gate) return _jobs.FirstOrDefault(j => string.Equals(j.Id, id, StringComparison.Ordinal));
    }

    /// <summary>
    /// Start a validation unless another <see cref="ValidationKind"/> job is still
    /// running. Returns the job, or an error message (the client retries later).
    /// </summary>
    public (AgentJob? Job, string? Error) StartValidation(ValidationSession session, ValidationRequest request)
    {
        lock (_gate)
        {
            // The check and the add happen under one lock, so two concurrent starts cannot both
            // pass.
            if (_jobs.Any(j => j.Kind == ValidationKind && j.State == AgentJobState.Running))
                return (null, "A validation started by the agent is already running; " +
                              "wait for it or cancel it first.");

            var cts = new CancellationTokenSource();
            // Ten hex characters of a new GUID give a short id; uniqueness is not checked against
            // existing jobs.
            var job = new AgentJob("val-" + Guid.NewGuid().ToString("N")[..10], ValidationKind, request, cts);

            var progress = new SyncProgress<DcpProgressEvent>(job.OnProgress);
            job.Task = Task.Run(() => session.RunAsync(request, progress, cts.Token));

            _jobs.Add(job);
            // Only finished jobs are trimmed, oldest first, keeping the newest KeepFinished;
            // running jobs are never removed.
            var done = _jobs.Where(j => j.State != AgentJobState.Running).ToList();
            foreach (var old in done.Take(Math.Max(0, done.Count - KeepFinished)))
                _jobs.Remove(old);
            return (job, null);
        }
    }

    /// <summary>
    /// Start a run <b>in the app</b> through <see cref="IAppValidationRunner"/>, so
    /// the run shows up in the app exactly as a human run does. Returns once the
    /// app has started the run; the job then follows the app's own completion.
    ///
    /// If the tier check refuses or the client goes away while the run is being
    /// started, the run is cancelled and the reason is thrown.
    /// </summary>
    public async Task<(AgentJob? Job, string? Error)> StartAppValidationAsync(
        IAppValidationRunner runner,
        ValidationRequest request,
        Func<AgentRefusal?>? recheck = null,
        AgentTierState? tier = null,
        CancellationToken callCt = default)
    {
        callCt.ThrowIfCancellationRequested();
        recheck ??= static () => null;

        // Continuations run asynchronously so completing the job never runs a waiter inline on the
        // app's completion thread.
        var tcs = new TaskCompletionSource<ValidationOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
        AgentJob job;
        lock (_gate)
        {
            if (_jobs.Any(j => j.Kind == ValidationKind && j.State == AgentJobState.Running))
                return (null, "A validation started by the agent is already running; " +
                              "wait for it or cancel it first.");

            job = new AgentJob("val-" + Guid.NewGuid().ToString("N")[..10], ValidationKind, request,
                new CancellationTokenSource()) { InApp = true };
            // The job is registered before the app starts, so a second start during binding is
            // already refused as running.
            job.Task = tcs.Task;
            _jobs.Add(job);
            var done = _jobs.Where(j => j.State != AgentJobState.Running).ToList();
            foreach (var old in done.Take(Math.Max(0, done.Count - KeepFinished)))
                _jobs.Remove(old);
        }

        // Two things can stop the start before the app has bound the run:
        //  - the tier check refuses → cancel the run;
        //  - the client goes away → cancel.
        int phase = 0; // 0 = waiting, 1 = the run bound, 2 = we stopped it
        Exception? stop = null;
        void Stop(Exception why)
        {
            // Only the first stop counts, and only while still waiting; once the run is bound a
            // late refusal or disconnect no longer cancels the start.
            if (Interlocked.CompareExchange(ref phase, 2, 0) != 0) return;
            Volatile.Write(ref stop, why);
            try { job.Cts.Cancel(); } catch { /* best effort */ }
        }
        void OnTier()
        {
            if (Volatile.Read(ref phase) != 0) return;
            var refusal = recheck();
            if (refusal is not null) Stop(refusal);
        }
        tier?.Changed += OnTier;
        var onCall = callCt.CanBeCanceled ? callCt.Register(() => Stop(new OperationCanceledException(callCt))) : default;

        AppRunStarted started;
        try
        {
            try
            {
                // The same recheck goes to the runner, so the tier is also checked at the points
                // the runner chooses.
                started = await runner.StartAsync(request, job.OnAppProgress, recheck, job.Cts.Token).ConfigureAwait(false);
            }
            finally
            {
                if (tier != null) tier.Changed -= OnTier;
                onCall.Dispose();
            }
        }
        catch (Exception start) when (start is not OperationCanceledException)
        {
            // A start that failed never produced a run, so the job is dropped and its task ended
            // to keep State from staying Running.
            lock (_gate) _jobs.Remove(job);
            tcs.TrySetCanceled();
            throw;
        }
        catch (OperationCanceledException)
        {
            // The start itself can be cancelled. A refusal is the answer — else the
            // dropped start reads as a transport fault.
            lock (_gate) _jobs.Remove(job);
            tcs.TrySetCanceled();
            // Rethrow the tier refusal recorded by Stop so the caller sees why the start was
            // dropped, not a bare cancellation.
            if (Volatile.Read(ref stop) is AgentRefusal refused) throw refused;
            throw;
        }
        // From here on the job reports against what the app actually ran, not what was asked.
        job.Request = started.Effective;

        // Chain the app's own completion across to the job's task.
        _ = started.Completion.ContinueWith(
            t =>
            {
                if (t.IsCanceled) tcs.TrySetCanceled();
                else if (t.IsFaulted) tcs.TrySetException(t.Exception!.InnerExceptions);
                else tcs.TrySetResult(t.Result);
            },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

        // Claiming phase 1 here and phase 2 in Stop use the same compare-exchange, so exactly one
        // side wins: either the job is returned bound, or it is cancelled and the reason thrown.
        if (Interlocked.CompareExchange(ref phase, 1, 0) == 0)
            return (job, null);

        // Stopped while binding: cancel the bound run and report why.
        try { job.Cts.Cancel(); } catch { /* best effort */ }
        // Stop sets phase before it publishes its reason, so the reason may lag briefly; spin
        // until it is visible rather than throw null.
        SpinWait.SpinUntil(() => Volatile.Read(ref stop) != null);
        throw Volatile.Read(ref stop)!;
    }

    /// <summary>
    /// Wait for a job without holding a connection forever: up to
    /// <paramref name="timeout"/> (or until the job finishes), then the caller
    /// reports the job's current state either way.
    /// </summary>
    public static async Task<bool> WaitAsync(AgentJob job, TimeSpan timeout, CancellationToken ct)
    {
        if (job.Task.IsCompleted) return true;
        // The delay is cancelled by ct, so a cancelled wait reports false once WhenAny returns;
        // the job itself keeps running.
        var winner = await Task.WhenAny(job.Task, Task.Delay(timeout, ct)).ConfigureAwait(false);
        return winner == job.Task;
    }

    /// <summary>Cancel everything — called when the client goes away or the agent stops.</summary>
    public void CancelAll()
    {
        lock (_gate)
        {
            foreach (var j in _jobs)
            {
                // Cancel can throw if a source was disposed; one failure must not stop the rest
                // from being cancelled.
                try { j.Cts.Cancel(); } catch { /* best effort */ }
            }
        }
    }

    /// <summary>
    /// Invokes the callback directly on the reporting thread and swallows any
    /// exception it throws.
    /// </summary>
    private sealed class SyncProgress<T> : IProgress<T>
    {
        private readonly Action<T> _callback;

        public SyncProgress(Action<T> callback) => _callback = callback;

        public void Report(T value)
        {
            try { _callback(value); }
            catch
            {
                // Progress is best-effort telemetry; never let it fault the run.
            }
        }
    }
}
