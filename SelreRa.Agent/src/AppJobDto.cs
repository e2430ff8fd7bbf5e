using System;
using System.Linq;
using SelreRa.Core.Agent;
using SelreRa.Core.Agent.Dto;
using SelreRa.Core.Agent.Schema;

namespace SelreRa.Agent;

// The one job shape every long operation on either surface reports (§25): a
// scan signing pass, a DPX export, a sync that will run for hours.
[AgentCodable(Core = true, Description = "A long operation the agent started and can watch: its state, how far along and in the app's own words.")]
public sealed record AppJobDto(
    [property: AgentDescription("The id to poll or cancel the job by.")] string JobId,
    [property: AgentDescription("What the job does, e.g. scan_sign or export; a job is walked to its end the way the app walks it.")] string Kind,
    [property: AgentDescription("running, completed (the app's own outcome), cancelled or failed; also says exactly where the work stopped and is not continued.")] string State,
    [property: AgentDescription("0 to 1, what the app says it has done so far.")] double Progress,
    [property: AgentDescription("The app's own last words about the run, fenced when they came from media or a log."), Untrusted(MaxLength = 2000)] UntrustedText Message);

// One running or finished agent job (§25): MCP tasks, simplified. The work
// itself is the app's existing pipeline; this is only the handle around it.
public sealed class AppJob
{
    private double _fraction;
    private volatile string? _message;

    internal AppJob(string id, string kind,
        System.Threading.CancellationTokenSource cts)
    {
        Id = id;
        Kind = kind;
        Cts = cts;
    }

    public string Id { get; }
    public string Kind { get; }
    internal System.Threading.CancellationTokenSource Cts { get; }

    // Set by the registry when the runner task is started.
    public System.Threading.Tasks.Task<AppJobOutcome> Task { get; internal set; } = null!;

    // The runner's event sink: atomic writes from whatever thread the
    // pipeline reports on. Lost updates are harmless; a lock is not needed.
    public void OnProgress(double fraction, string? text)
    {
        // Progress is clamped to 0..1 whatever the pipeline reports; blank text keeps the previous
        // message.
        System.Threading.Volatile.Write(ref _fraction, System.Math.Clamp(fraction, 0, 1));
        if (!string.IsNullOrWhiteSpace(text)) _message = text;
    }

    /// <summary>
    /// Task must be set before State is read; the registry assigns it inside Start before the job
    /// is visible.
    /// </summary>
    public string State => !Task.IsCompleted ? "running"
        : Task.IsCanceled ? "cancelled"
        : Task.IsFaulted ? "failed"
        : Task.Result.State;

    /// <summary>
    /// A completed job reports 1 even if the last progress event fell short.
    /// </summary>
    public double Progress => State == "completed" ? 1 : System.Threading.Volatile.Read(ref _fraction);

    /// <summary>
    /// The app's final message wins; without one, the last progress text stands.
    /// </summary>
    public string Message => Task.IsCompleted
        ? (Task.IsFaulted ? Task.Exception!.GetBaseException().Message
            : Task.IsCanceled ? "Stopped."
            : (Task.Result.Message ?? _message))!
        : _message!;

    public AppJobDto Dto() => new(Id, Kind, State,
        System.Math.Round(Progress, 3), UntrustedText.Of(Message, 2000));
}

// What the runner reports at its end. "completed" is the app's own outcome:
// a scan that finds drift at severity fail still completed the job; the
// answer to the question is in the log it returns, not in the job state.
public sealed record AppJobOutcome(string State, string? Message)
{
    public static AppJobOutcome Completed(string? message = null) => new("completed", message);
    public static AppJobOutcome Cancelled(string? message = null) => new("cancelled", message ?? "Stopped.");
    public static AppJobOutcome Failed(string message) => new("failed", message);
}

// The job registry and the three job tools. Per-app: the caller supplies the
// kind strings and the wording (the tool names themselves are the same
// everywhere, §25). One job per kind at a time; finished jobs are forgotten
// after keepFinished, oldest first.
public sealed class AppJobRegistry
{
    private readonly object _gate = new();
    private readonly System.Collections.Generic.List<AppJob> _jobs = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> _next = new();
    private readonly int _keep;

    /// <summary>
    /// At least one finished job is always kept so a just-finished job can still be queried.
    /// </summary>
    public AppJobRegistry(int keepFinished = 8) => _keep = System.Math.Max(1, keepFinished);

    // Starts the work and tracks it. busyText is thrown as refusal "busy" when
    // a job of the same kind is already running.
    public AppJob Start(string kind,
        Func<AppJob, System.Threading.CancellationToken, System.Threading.Tasks.Task<AppJobOutcome>> work,
        string busyText)
    {
        lock (_gate)
        {
            // Checked and added under the same lock, so two starts of one kind cannot both pass.
            if (_jobs.Any(j => j.Kind == kind && j.State == "running"))
                throw new AgentRefusal("busy", busyText);
            // Ids count per kind from 1 and are never reused, e.g. export-1, export-2, even after
            // old jobs are forgotten.
            var n = _next.AddOrUpdate(kind, 1, (_, v) => v + 1);
            var job = new AppJob(kind + "-" + n, kind, new System.Threading.CancellationTokenSource());
            // work is called inside the lock, so it must return its task without blocking or
            // re-entering the registry.
            job.Task = work(job, job.Cts.Token);
            _jobs.Add(job);
            // Only finished jobs are trimmed, oldest first by list order; running jobs never count
            // towards the limit.
            while (_jobs.Count(j => j.State != "running") > _keep)
                _jobs.Remove(_jobs.First(j => j.State != "running"));
            return job;
        }
    }

    public AppJob Get(string id)
    {
        lock (_gate) return _jobs.FirstOrDefault(j => j.Id == id)
            ?? throw new AgentRefusal("unknown_job", "There is no job " +
                AgentText.Escaped(id ?? "", 40) + " (jobs are forgotten after a few runs).");
    }

    public System.Collections.Generic.IReadOnlyList<AppJob> All() { lock (_gate) return _jobs.ToList(); }

    public bool AnyRunning { get { lock (_gate) return _jobs.Any(j => j.State == "running"); } }

    // Shutdown: stop whatever is still running so nothing outlives the app in
    // an unaccounted state (a running export would otherwise finish silently).
    public void CancelAll()
    {
        lock (_gate) foreach (var j in _jobs.Where(j => j.State == "running")) j.Cts.Cancel();
    }

    // Waits for the job: returns when it is finished or when the budget runs
    // out (the caller reports the state it finds). A cancelled wait is not an
    // error; the tool answers with whatever the job is by then.
    public static async System.Threading.Tasks.Task WaitAsync(AppJob job, int seconds,
        System.Threading.CancellationToken ct)
    {
        // Budget is 0..60 seconds; 0 or an already finished job returns at once.
        var budget = System.Math.Clamp(seconds, 0, 60);
        if (budget == 0 || job.Task.IsCompleted) return;
        try
        {
            // WhenAny never throws for the job's own fault; only cancelling the delay via ct ends
            // the wait early.
            await System.Threading.Tasks.Task.WhenAny(
                job.Task, System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(budget), ct))
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
    }

    // job_status / job_wait / job_cancel: identical contract on every surface.
    // jobsAre is the product's noun for what the person sees ("saves and
    // exports", "the signing passes"), used only in wording.
    public System.Collections.Generic.IEnumerable<AgentToolDef> Tools(string jobsAre) => new[]
    {
        new AgentToolDef("job_status",
            "State and progress of an agent job (" + jobsAre + "): running, completed, cancelled or failed, a fraction and the app's own words.",
            ToolTier.Read, null, JobArg,
            c => System.Threading.Tasks.Task.FromResult<object?>(Get(c.Str("jobId")).Dto())),

        new AgentToolDef("job_wait",
            "Wait up to timeoutSeconds (1-60, default 30) for an agent job to finish; returns its state. Call again while it is still running.",
            ToolTier.Read, null, WaitArg,
            async c =>
            {
                var j = Get(c.Str("jobId"));
                await WaitAsync(j, c.Int("timeoutSeconds") ?? 30, c.Ct).ConfigureAwait(false);
                return j.Dto();
            }),

        new AgentToolDef("job_cancel",
            "Stop a running agent job where it is (" + jobsAre + "); nothing it had not finished is kept.",
            ToolTier.Compose, null, JobArg,
            c =>
            {
                var j = Get(c.Str("jobId"));
                // Cancelling a finished job does nothing; the reply is the job's state either way.
                if (j.State == "running") j.Cts.Cancel();
                return System.Threading.Tasks.Task.FromResult<object?>(j.Dto());
            }),
    };

    private const string JobArg =
        "{\"type\":\"object\",\"properties\":{\"jobId\":{\"type\":\"string\"}},\"required\":[\"jobId\"],\"additionalProperties\":false}";

    /// <summary>
    /// Not used by the job tools here; the wait tool's own schema names timeoutSeconds with a
    /// minimum of 1.
    /// </summary>
    public const string WaitSchemaPart = "\"waitSeconds\":{\"type\":\"integer\",\"minimum\":0,\"maximum\":60}";

    private const string WaitArg =
        "{\"type\":\"object\",\"properties\":{\"jobId\":{\"type\":\"string\"}," +
        "\"timeoutSeconds\":{\"type\":\"integer\",\"minimum\":1,\"maximum\":60}},\"required\":[\"jobId\"],\"additionalProperties\":false}";
}
