namespace SelreRa.Agent;

// One listening endpoint generation: started, stopped, and reporting its session changes.
public interface IAgentEndpoint
{
    bool IsListening { get; }
    bool HasSession { get; }
    void Start();
    Task StopAsync();
    event Action<string?>? SessionChanged;
    // Presence details; endpoints that don't track them keep the defaults.
    AgentSocketListener.HolderInfo? Holder => null;
    IReadOnlyList<AgentSocketListener.RefusalNote> RecentRefusals => Array.Empty<AgentSocketListener.RefusalNote>();

    // Hand-off relays; endpoints without them never raise.
    event Action<string, string>? SwitchRequested { add { } remove { } }
    event Action<string, string>? HandedOver     { add { } remove { } }

    // The person's answer to a hand-off request.
    void SwitchTo(string newcomer) { }
    void KeepHolder(string newcomer) { }
}

// Agent Control's whole behaviour, kept free of UI: the stored tier, the endpoint's life, and the reason
// the switch is off. A licence that lapses while the switch is on turns it straight back to Off.
public sealed class AgentControlController
{
    public const string LicenceText =
        "Agent Control was turned off: SelreRa DCP's licence is not active on this Mac. "
        + "Activate it (SelreRa DCP > Manage License) and turn Agent Control on again.";
    public const string FullNotAvailableText =
        "The Full tier is not available yet: there are no destructive or on-air agent tools in this version.";

    private readonly IAgentServer _svc;
    private readonly Func<IAgentEndpoint> _factory;
    private readonly Func<bool> _licenceOk;

    /// <summary>
    /// Lets the fixed texts name whichever product this controller serves.
    /// </summary>
    private string For(string text) => text.Replace("SelreRa DCP", _svc.Product.DisplayName);

    private IAgentEndpoint? _ep;
    /// <summary>
    /// Volatile because the endpoint and audit events write these from other threads while
    /// properties read them unlocked.
    /// </summary>
    private volatile string? _session;
    private volatile string? _client;
    private volatile bool _shutdown;

    // One transaction at a time: every tier change, disconnect and shutdown holds this gate.
    private readonly SemaphoreSlim _gate = new(1, 1);
    // Off at construction, deliberately every launch.
    public AgentControlController(IAgentServer service, Func<IAgentEndpoint> endpointFactory, Func<bool> licenceOk)
    {
        _svc = service ?? throw new ArgumentNullException(nameof(service));
        _factory = endpointFactory ?? throw new ArgumentNullException(nameof(endpointFactory));
        _licenceOk = licenceOk ?? throw new ArgumentNullException(nameof(licenceOk));
        // Resetting tier and pause here means a new controller never inherits a live tier from the
        // service.
        _svc.Tier.Set(AgentTier.Off);
        _svc.Tier.SetPaused(false);
        // Watch the audit stream for the client's declared name so the status line can show it.
        _svc.Audit.Written += OnAudit;
    }

    public IAgentServer Service => _svc;          // the one live instance, for the panels' query round-trips
    public AgentTier Tier => _svc.Tier.Current;
    public bool Paused => _svc.Tier.Paused;
    public bool Listening => _ep?.IsListening ?? false;   // whether a successful Start left a listening endpoint
    public bool Connected => _session is not null;        // an actual connection right now, not just a listening endpoint
    public string? Session => _session;
    // The declared client name from the audit stream, else the endpoint's current holder.
    public string? Client => _client ?? _ep?.Holder?.Name;
    public DateTime? ConnectedSinceUtc => _ep?.Holder?.SinceUtc;
    public AgentSessionActivity.Snapshot Activity => _svc.Activity.Get(_session);
    // Who was refused lately; empty when there is no endpoint.
    public IReadOnlyList<AgentSocketListener.RefusalNote> RecentRefusals => _ep?.RecentRefusals ?? Array.Empty<AgentSocketListener.RefusalNote>();
    // Hand-off: the listener's swap request and its outcome, passed through for the app's wiring and the status row.
    public event Action<string, string>? SwitchRequested;
    public event Action<string, string>? HandedOver;

    // The person's two answers, passed through to the live endpoint.
    public void SwitchTo(string newcomer)  => _ep?.SwitchTo(newcomer);
    public void KeepHolder(string newcomer) => _ep?.KeepHolder(newcomer);

    // Non-null only when the switch is Off for a reason worth showing: the panel's "why off" text.
    public string? Problem { get; private set; }
    public bool IsShutDown => _shutdown;

    public event Action? Changed;

    // Switch Agent Control on at `tier`. `null` = the endpoint stands; otherwise the user-facing reason it's OFF.
    // A listening endpoint is kept; a missing or dead one is replaced by a fresh one.
    // Licence fail-closed; Full stays unavailable.
    public async Task<string?> SetTierAsync(AgentTier tier)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (tier == AgentTier.Off)
            {
                await TurnOffLocked(null).ConfigureAwait(false);
                return null;
            }

            // Checked after the gate is taken, so a tier change queued behind ShutdownAsync finds
            // the flag set and does nothing.
            if (_shutdown) return For("SelreRa DCP is quitting."); // no connect once teardown has begun
            // Full is refused without touching the current tier or endpoint.
            if (tier == AgentTier.Full) return FullNotAvailableText;
            if (!_licenceOk())
            {
                // A failed licence check also tears down whatever was running, not just the
                // requested change.
                await TurnOffLocked(For(LicenceText)).ConfigureAwait(false);
                return For(LicenceText);
            }

            // The tier is set before the endpoint starts, so a session that arrives at once
            // already sees the new tier.
            _svc.Tier.Set(tier);
            IAgentEndpoint? ep = _ep;
            // An endpoint that is still listening is kept, so a tier change between On levels
            // leaves the connected session in place.
            if (ep is null || !ep.IsListening)
            {
                IAgentEndpoint fresh = _factory();
                fresh.SessionChanged += ApplySession;
                fresh.SwitchRequested += OnSwitchRequested;
                fresh.HandedOver += OnHandedOver;
                try
                {
                    fresh.Start();
                }
                catch (Exception x)
                {
                    // Handlers are removed on failure so the discarded endpoint can no longer
                    // raise into this controller.
                    fresh.SessionChanged -= ApplySession;
                    fresh.SwitchRequested -= OnSwitchRequested;
                    fresh.HandedOver -= OnHandedOver;
                    _svc.Tier.Set(AgentTier.Off);
                    Problem = "Agent Control could not start: " + x.Message;
                    Raise();
                    return Problem;
                }
                // The field is assigned only after Start succeeds, so _ep never points at an
                // endpoint that failed to start.
                _ep = fresh;
            }
            Problem = null;
            Raise();
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    // Pause is meaningless at Off, so the setter refuses rather than leaving a dead pause armed.
    public void SetPaused(bool paused)
    {
        // Unpausing is always allowed; only arming a pause at Off is ignored.
        if (paused && Tier == AgentTier.Off) return;
        _svc.Tier.SetPaused(paused);
        Raise();
    }

    // Disconnect = Off: the endpoint stops and its session closes.
    public async Task DisconnectAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await TurnOffLocked(null).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    // The licence changed: if it is no longer active while anything is on, back to Off with the reason said.
    public async Task LicenceChangedAsync()
    {
        // Checked before the gate so a still-valid licence costs no wait; the state is rechecked
        // under the gate.
        if (_licenceOk()) return;
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // An endpoint left without a tier is still torn down, so no listener outlives a lapsed
            // licence.
            if (Tier != AgentTier.Off || _ep is not null) await TurnOffLocked(For(LicenceText)).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    // App quit: marks the shutdown and sets Off FIRST so a queued flip can't switch the agent back on while the app's exiting;
    // then everything stops.
    public async Task ShutdownAsync()
    {
        // Flag and Off are set before waiting for the gate, so they take effect even while another
        // transaction holds it.
        _shutdown = true;
        _svc.Tier.Set(AgentTier.Off);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await TurnOffLocked(null).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    // Off: endpoint down, jobs cancelled, session forgotten, why-Off per "problem". Caller holds the gate.
    private async Task TurnOffLocked(string? problem)
    {
        _svc.Tier.Set(AgentTier.Off);
        _svc.Tier.SetPaused(false);
        IAgentEndpoint? ep = _ep;
        // Clearing first makes Listening and Client report off straight away, and a later start
        // builds a fresh endpoint.
        _ep = null; // clear before the stop: stopping can take a while
        if (ep is not null)
        {
            ep.SessionChanged -= ApplySession;
            ep.SwitchRequested -= OnSwitchRequested;
            ep.HandedOver -= OnHandedOver;
            // Handlers are already removed, so session changes raised while stopping do not reach
            // this controller.
            try { await ep.StopAsync().ConfigureAwait(false); }
            catch { /* the bind failed / never started */ }
        }
        // Jobs are cancelled whether or not an endpoint existed.
        _svc.CancelAllJobs();
        _session = null;
        _client = null;
        Problem = problem;
        Raise();
    }

    // The endpoint's connection changed: a new session starts without a declared name.
    private void ApplySession(string? session)
    {
        // A new or ended session drops the previous declared name, which the audit stream must
        // supply again.
        _session = session;
        _client = null;
        Raise();
    }

    private void OnSwitchRequested(string newcomer, string holder)
    {
        try { SwitchRequested?.Invoke(newcomer, holder); } catch { /* an observer must never fault the listener */ }
    }

    private void OnHandedOver(string from, string to)
    {
        try { HandedOver?.Invoke(from, to); } catch { /* an observer must never fault the listener */ }
        Raise();
    }

    // The current session's declared client name, as it appears in the audit stream.
    private void OnAudit(AuditEntry e)
    {
        string? name = e.Client;
        // Only a non-empty, changed name for the current session raises Changed, so repeated
        // entries do not trigger redraws.
        if (name is { Length: > 0 } && e.Session == _session && name != _client)
        {
            _client = name;
            Raise();
        }
    }

    private void Raise()
    {
        try { Changed?.Invoke(); } catch { /* a display observer must never fault the controller */ }
    }
}
