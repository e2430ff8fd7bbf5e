using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using SelreRa.Core;

namespace SelreRa.Agent;

/// <summary>
/// The headless listening session: binds <c>$HOME/.selrera/private/agent/mcp.sock</c> and serves the SAME
/// MCP dispatch over one connection at a time that the embedded server uses.
///
/// Security is layered, not optional: the Agent Control folder is 0700, the socket is 0600; macOS additionally
/// verifies the peer's credentials are this user's (getpeereid); and every connection must present a
/// bearer token — 32 fresh CSPRNG bytes, written 0600 at start and deleted at stop — in a preamble line,
/// compared in constant time.
///
/// One session at a time, first come first served: if another assistant holds
/// it, a new connection is refused with a single readable line. Concurrency in here is about never wedging:
/// a stalled client can't block the accept loop (each connection is its own task, and the initial token read
/// is timeout-bounded), and stopping never hangs on a client that won't disconnect (every handler future is
/// awaited with a bound, and per-connection sockets fail fast once the listen socket is disposed).
/// </summary>
public sealed class AgentSocketListener : IAsyncDisposable, IAgentEndpoint
{
    private readonly IAgentServer _svc;
    private Socket? _listen;
    private CancellationTokenSource? _cts;
    private Task? _acceptLoop;
    private int _active;                 // 0/1, Interlocked
    private CancellationTokenSource? _sessionCts;   // cancelled when this session is handed to another assistant
    private volatile HolderInfo? _holder;   // which assistant holds it (null when free), for the Status window
    private byte[] _token = Array.Empty<byte>();
    private readonly List<Task> _handlers = new();
    private readonly object _gate = new();
    private string? _reservedFor;           // the assistant the person chose to switch to (until this moment)
    private DateTime _reservedUntil;
    private readonly Dictionary<string, DateTime> _declined = new(StringComparer.Ordinal); // "keep them" until this moment
    private readonly Dictionary<string, DateTime> _asked = new(StringComparer.Ordinal);    // when we last ASKED per assistant
    private readonly LinkedList<RefusalNote> _refusals = new(); // most recent first, for the Status window
    public const int MaxRefusalNotes = 10;

    public async Task StopAsync()
    {
        // Fields are cleared first, so a second StopAsync (or DisposeAsync after StopAsync)
        // returns at once and IsListening turns false immediately.
        var cts = _cts; var listen = _listen; _cts = null; _listen = null;
        if (listen is null) return;
        // Cancel the entry BEFORE disposing: a newcomer that grabs the slot in the instant after we dispose gets
        // cancelled instead of outliving the service.
        try { cts?.Cancel(); } catch { }
        // The session token is cancelled separately because a handover or a reconnect may hold a
        // source that StopAsync's own token would reach only through the link.
        try { _sessionCts?.Cancel(); } catch { }
        // Dispose, don't just Cancel: per-connection sockets are separately accept()ed, and cancelling a
        // queued AcceptAsync does NOT unblock it. A disposed listen socket fails them all fast.
        try { listen.Dispose(); } catch { }
        // Stop any validation still running, so no job keeps working after Agent Control is switched off.
        _svc.CancelAllJobs();
        // Bound every await below: a client that's paused won't see us close, and 'Agent Control
        // off' must never wedge the UI.
        if (_acceptLoop is { } al) try { await al.ConfigureAwait(false); } catch { }
        Task[] pending;
        // The list is copied under its lock, since AcceptLoop may still be adding handlers until
        // the listen socket fails.
        lock (_handlers) pending = _handlers.ToArray();
        // After 5 seconds a stuck handler is abandoned; the socket and token files are still
        // deleted, so a late client cannot reconnect.
        try { await Task.WhenAny(Task.WhenAll(pending), Task.Delay(TimeSpan.FromSeconds(5))).ConfigureAwait(false); } catch { }
        SafeDelete(SocketPath);
        SafeDelete(TokenPath);
        Audit("listener.stop", "ok");
    }

    public ValueTask DisposeAsync() => new(StopAsync());

    /// <param name="directory">
    /// The folder holding <c>mcp.sock</c>/<c>token</c> — normally <c>$HOME/.selrera/private/agent</c>
    /// (<see cref="AgentWire.ResolveDirectory(ProductProfile)"/> for the right product). Exposed so
    /// tests can bind in a scratch directory without touching the real one.
    /// </param>
    public AgentSocketListener(IAgentServer service, string? directory = null)
    {
        _svc = service ?? throw new ArgumentNullException(nameof(service));
        // The folder is per product (AgentWire.ResolveDirectory). Resolved once, here, so the socket and token
        // cannot disagree about where they live.
        Directory = directory ?? AgentWire.ResolveDirectory(service.Product);
        // Picks up the name a client introduces itself with on the holder's session.
        _svc.Audit.Written += Mark;
    }

    /// Captures the name an assistant introduced itself with on ITS session — from the wire-carried identity,
    /// audited against that exact session.
    private void Mark(AuditEntry e)
    {
        // Only the session that's actually holder counts. A non-empty name a holder already has is never
        // overwritten; blank or absent is simply unknown. In-band, unverified, display-only.
        if (e.Tool != "session.initialize") return;
        var h = _holder;
        // Only the first non-empty name for the current holder session is kept, and entries for
        // other sessions are ignored.
        if (h is null || h.Name is not null || h.Session != e.Session) return;
        if (e.Client is { Length: > 0 } name) _holder = h with { Name = name };
    }

    /// <summary>Who owns this session RIGHT NOW, if anyone. Always the current value — nothing is cached.</summary>
    public HolderInfo? Holder => _holder;

    /// <summary>Connections we turned away lately, newest first — so the Status window can say who has been
    /// knocking. Held in memory only (never on disk).</summary>
    public IReadOnlyList<RefusalNote> RecentRefusals
    {
        get { lock (_gate) return _refusals.ToList(); }
    }

    /// <summary>Who holds this session right now, and since when. <see cref="Name"/> is the client's claimed
    /// self-introduction — in-band and unverified, shown for legibility, never as an identity check.</summary>
    public sealed record HolderInfo(string Session, string? Name, DateTime SinceUtc);

    /// <summary>A connection that this listener turned away: whoever it was, when, and why.</summary>
    public sealed record RefusalNote(DateTime Utc, string Who, string Reason);

    /// <summary>Raised when an assistant is refused because someone ELSE holds the session, with
    /// (newcomer, holder) — so the person can be offered a switch. UI layer, off the UI thread.</summary>
    public event Action<string, string>? SwitchRequested;

    /// <summary>
    /// Raised when this session has been handed to a newcomer (the person switched, or the holder went quiet).
    /// Carries who let go and who it went to, so the app can say so plainly. UI layer.
    /// </summary>
    public event Action<string, string>? HandedOver;

    /// <summary>The switch chosen: reserve the slot for <paramref name="newcomer"/> for <see cref="ReserveFor"/>
    /// and cancel the holder's session so the newcomer can take it.</summary>
    public void SwitchTo(string newcomer)
    {
        string who;
        // Record who the person chose, for a grace window.
        lock (_gate)
        {
            _reservedFor = newcomer;
            _reservedUntil = DateTime.UtcNow + ReserveFor;
            // Removing the decline lets the chosen newcomer through even if the person had earlier
            // said to keep the holder.
            _declined.Remove(newcomer);                 // asking again is asking again
            who = _holder?.Name ?? "an unnamed assistant";
        }
        // The session is read outside the lock, so the audited session may already be gone if the
        // holder closed meanwhile.
        Audit("session.switch", "ok", session: _holder?.Session ?? "-");
        try { _sessionCts?.Cancel(); } catch { }        // ask the holder to let go
        try { HandedOver?.Invoke(who, newcomer); } catch { }
    }

    /// <summary>The person chose to keep the holder: <paramref name="newcomer"/> is refused for
    /// <see cref="DeclineFor"/> without asking again.</summary>
    public void KeepHolder(string newcomer)
    {
        lock (_gate) _declined[newcomer] = DateTime.UtcNow + DeclineFor;
    }

    public static TimeSpan HandOverIdle { get; set; } = TimeSpan.FromSeconds(60);
    public static TimeSpan ReserveFor { get; set; } = TimeSpan.FromMinutes(2);
    public static TimeSpan DeclineFor { get; set; } = TimeSpan.FromMinutes(5);
    public static TimeSpan AskEvery { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Take the single-session slot. Free → taken. Held by a holder that's gone quiet → taken over. Reserved
    /// for another assistant, kept by the person, or held by a busy holder → refused, asking the person about
    /// a switch at most every <see cref="AskEvery"/>.
    /// </summary>
    private async Task<string?> AcquireAsync(string? name, CancellationToken ct)
    {
        // A missing name is treated as one shared name, so two unnamed clients count as the same
        // assistant when deciding whether to reconnect.
        var who = name ?? "an unnamed assistant";   // same fail-open default as the rest of the app
        string? ask = null; CancellationTokenSource? gone = null; string from = ""; string? outcome = null;
        lock (_gate)
        {
            var now = DateTime.UtcNow;
            // Lapse the reservation on READ, not only at take-over: an unclaimed reservation must not
            // outlive its window and block a completely different assistant.
            if (_reservedFor is not null && now >= _reservedUntil) _reservedFor = null;
            // A switch is the person asking to switch to whoever they named.
            if (_reservedFor is not null && !string.Equals(_reservedFor, who, StringComparison.Ordinal))
                return "reserved: the person at the Mac chose to switch " + _svc.Product.DisplayName + " to "
                       + (AgentClientName.Friendly(_reservedFor) ?? _reservedFor) + "; try again in a few minutes.";
            // The compare-and-set runs under _gate so the reservation check and the take stay one
            // step; Handle's finally clears _active without the lock, which is why the re-check
            // loop below polls rather than waits.
            if (Interlocked.CompareExchange(ref _active, 1, 0) == 0)
            {
                // Clearing the reservation on take means it is used once; a later reconnect by the
                // same assistant competes normally.
                if (_reservedFor == who) _reservedFor = null;   // we're the chosen one: the slot is ours now
                return null;                        // taken
            }
            var held = _holder;     // null = no holder recorded
            from = held?.Name ?? "an unnamed assistant";
            var friendlyFrom = AgentClientName.Friendly(from) ?? from;
            var friendlyWho = AgentClientName.Friendly(who) ?? who;

            // The holder is quiet when it has no activity record, or nothing in flight for HandOverIdle;
            // a running validation is never quiet.
            var heldSnap = _svc.Activity.Get(held?.Session);
            bool heldRunning = _svc.HasRunningJobs;
            // Example: with HandOverIdle at 60 s, a holder with nothing in flight whose last
            // activity was 61 s ago is quiet; one 59 s ago is not, and any InFlight above zero is
            // never quiet.
            bool quiet = heldSnap is null || (heldSnap.InFlight == 0 && now - heldSnap.LastUtc >= HandOverIdle);
            // The same assistant reconnecting is not a rival: idle between calls is enough.
            if (string.Equals(from, who, StringComparison.Ordinal)
                && heldSnap is { InFlight: 0 } && !heldRunning)
                quiet = true;
            // A running validation blocks take-over even when the holder looks quiet, because jobs
            // are service-wide and not tied to the holder's session.
            if (quiet && !heldRunning)
                gone = _sessionCts;                 // holder is gone (or effectively done) → take over
            else if (_declined.TryGetValue(who, out var stayUntil) && now < stayUntil) // they said 'keep them'
                outcome = "busy: the person at the Mac chose to keep " + friendlyFrom + " connected to " + _svc.Product.DisplayName + ".";
            else
            {
                // The ask is throttled per newcomer: a client retrying every second raises
                // SwitchRequested at most once per AskEvery, while every retry still gets a busy
                // line.
                if (!_asked.TryGetValue(who, out var last) || now - last >= AskEvery)
                { _asked[who] = now; ask = from; }   // ask the person to switch (at most every AskEvery)
                // Say WHY, briefly.
                var status = heldSnap is null ? "" : " (" + AgentSessionActivity.Describe(heldSnap, now) + (heldRunning ? ", a validation is running" : "") + ")";
                outcome = "busy: " + friendlyFrom + " is connected to " + _svc.Product.DisplayName
                    + " and working" + status + ". The person at the Mac " + (ask is null ? "has already been asked" : "has been asked")
                    + " whether to switch to " + friendlyWho + "; try again in a moment.";
            }
        }
        if (outcome is not null)
        {
            // Events are raised after the lock is released, so a handler that calls SwitchTo or
            // KeepHolder, which take _gate, cannot deadlock.
            if (ask is not null) { try { SwitchRequested?.Invoke(who, ask); } catch { } }  // ask, off lock
            return outcome;
        }
        Audit("session.handover", "ok", session: _holder?.Session ?? "-", client: name);
        // Cancelling the holder's session only asks it to end; the slot is freed later by the
        // holder's finally block, so the newcomer must poll for it.
        try { gone?.Cancel(); } catch { }           // outside the lock: allow for the holder's wind-down
        // Re-check until the lock is genuinely free, for a bounded time.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(3);
        while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
        {
            if (Interlocked.CompareExchange(ref _active, 1, 0) == 0)
            {
                try { HandedOver?.Invoke(from, who); } catch { }
                return null;
            }
            // CancellationToken.None keeps the delay from throwing; the loop condition checks ct
            // itself and falls through to the refusal line.
            await Task.Delay(20, CancellationToken.None).ConfigureAwait(false);
        }
        return "busy: " + (AgentClientName.Friendly(from) ?? from) + " did not let go of " + _svc.Product.DisplayName + "; try again in a moment.";
    }

    /// <summary>The folder holding <c>mcp.sock</c> and <c>token</c> for this listener (product's own folder).</summary>
    public string Directory { get; }
    public string SocketPath => Path.Combine(Directory, "mcp.sock");
    public string TokenPath => Path.Combine(Directory, "token");

    /// <summary>True from <see cref="Start"/> until <see cref="StopAsync"/>.</summary>
    public bool IsListening => _listen is not null;
    /// <summary>True while a client session holds the single-session slot.</summary>
    public bool HasSession => Volatile.Read(ref _active) != 0;

    /// <summary>
    /// Raised with the session ID when a session opens, and with null when it closes.
    /// </summary>
    public event Action<string?>? SessionChanged;
    public void Start()
    {
        if (_listen is not null) return;
        if (OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Agent Control listens on a Unix domain socket (macOS).");
        // Refuse a pre-laid symlink at the directory path before CreateDirectory and 0700 the target.
        if (System.IO.Directory.Exists(Directory) && new DirectoryInfo(Directory).LinkTarget is not null)
            throw new InvalidOperationException("The Agent Control folder is a symbolic link; refusing to listen there: " + Directory);
        System.IO.Directory.CreateDirectory(Directory);
        File.SetUnixFileMode(Directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        // Our OWN crash leftover is removed and re-bound. A symlink, or a socket someone is still serving,
        // is NOT ours to delete. Refuse and leave it alone.
        if (File.Exists(SocketPath) || new FileInfo(SocketPath).LinkTarget is not null)
        {
            if (new FileInfo(SocketPath).LinkTarget is not null)
                throw new InvalidOperationException("The Agent Control socket path is a symbolic link; refusing: " + SocketPath);
            // A live connect means another instance owns the socket; deleting it would orphan that
            // instance, whose clients hold a different token.
            if (SomeoneListening(SocketPath))
                throw new InvalidOperationException("Another " + _svc.Product.DisplayName + " is already serving Agent Control at " + SocketPath + ".");
            File.Delete(SocketPath);   // a stale leftover from a crashed run
        }

        // A FRESH token each start, written 0600. A leftover token (crashed instance) is replaced, never trusted.
        _token = RandomNumberGenerator.GetBytes(32);
        // Lowercase hex of 32 bytes is 64 characters, which fits inside the 256-byte preamble
        // limit with room for the name.
        WriteToken(Convert.ToHexString(_token).ToLowerInvariant());

        // Bind, then explicitly chmod the socket 0600 inside the 0700 folder.
        Socket listen = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try
        {
            listen.Bind(new UnixDomainSocketEndPoint(SocketPath));
            // Permissions are set right after bind and before Listen, so nothing can connect
            // before the socket is 0600.
            File.SetUnixFileMode(SocketPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            listen.Listen(4);
        }
        catch { listen.Dispose(); SafeDelete(SocketPath); SafeDelete(TokenPath); throw; }
        _listen = listen;
        _cts = new CancellationTokenSource();
        _acceptLoop = Task.Run(() => AcceptLoop(_cts.Token));
        Audit("listener.start", "ok");
    }

    /// <summary>Write <paramref name="hex"/> to <see cref="TokenPath"/> with 0600 permissions.</summary>
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    private void WriteToken(string hex)
    {
        // The old file is removed first because CreateNew fails if the path exists.
        SafeDelete(TokenPath);
        using (FileStream fs = new FileStream(TokenPath, new FileStreamOptions
        {
            Mode = FileMode.CreateNew, Access = FileAccess.Write,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite, // 0600, born private, never 0644
        }))
        {
            byte[] b = Encoding.ASCII.GetBytes(hex); fs.Write(b, 0, b.Length);
        }
        // Set again after writing because UnixCreateMode is filtered by the process umask.
        File.SetUnixFileMode(TokenPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    // ---- accept loop ----------------------------------------------------

    private async Task AcceptLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            Socket? listen = _listen;     // null once we've stopped — treat as shutdown, not an error
            if (listen is null) break;
            Socket conn;
            // Passing ct lets shutdown cancel the pending accept; the catch treats any failure,
            // including a disposed socket, as the end of the loop.
            try { conn = await listen.AcceptAsync(ct).ConfigureAwait(false); }
            catch { break; }              // listen socket disposed = shutting down
            // Hand the session to its OWN task — never run it inline, or a client that connects and goes
            // silent would stall the accept loop.
            var handler = Task.Run(() => Handle(conn, ct), CancellationToken.None);
            // Finished handlers are pruned on each accept so the list does not grow with every
            // short-lived connection.
            lock (_handlers) { _handlers.RemoveAll(h => h.IsCompleted); _handlers.Add(handler); }
        }
    }

    private async Task Handle(Socket conn, CancellationToken ct)
    {
        NetworkStream stream = new NetworkStream(conn, ownsSocket: true);
        try
        {
        try
        {
            if (!PeerIsSameUser(conn, out var why)) { await Reject(stream, why).ConfigureAwait(false); return; }

            // Preamble: "FPMCP/1 <hex> <name>". Bounded in time AND size — this is the first thing a client
            // sends, so it must not be able to hold the (single-session) slot open without presenting it.
            var first = await ReadLineAsync(stream, 256, TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
            if (AgentWire.ParsePreamble(first) is not { } preamble) { await Reject(stream, "expected FPMCP/1 preamble").ConfigureAwait(false); return; }
            var (clientHex, clientName) = preamble;
            byte[] presented;
            try { presented = Convert.FromHexString(clientHex); }
            catch (FormatException) { presented = Array.Empty<byte>(); }
            // The length check comes first because FixedTimeEquals returns false for unequal
            // lengths anyway; a malformed hex string becomes an empty array and fails here, giving
            // the same "bad token" reply as a wrong token.
            if (presented.Length != _token.Length || !CryptographicOperations.FixedTimeEquals(presented, _token))
            { await Reject(stream, "bad token").ConfigureAwait(false); return; }

            // Self-declared name (bounded/sanitized); null when the client didn't give one (old client) so we fail open to "busy".
            var name = SelreRa.Agent.AgentClientName.Clean(clientName);
            var rejectMsg = await AcquireAsync(name, ct).ConfigureAwait(false);
            if (rejectMsg is not null) { await Reject(stream, rejectMsg, name).ConfigureAwait(false); return; }

            // OK, then the shared MCP protocol runs over this connection until it closes.
            var session = "s-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Linked to the listener token, so stopping the listener also ends the session even if
            // no switch happened.
            using var sessionCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // _sessionCts and _holder are set only after the slot is won, so StopAsync and
            // SwitchTo cancel whoever currently holds it; a session starting between their read
            // and this write is not cancelled by them.
            _sessionCts = sessionCts;
            _holder = new HolderInfo(session, name, DateTime.UtcNow);
            _svc.Activity.Opened(session);
            try
            {
                await WriteLineAsync(stream, "OK", ct).ConfigureAwait(false);
                Audit("session.open", "ok", session: session, client: name);
                SessionChanged?.Invoke(session);
                await AgentMcpSession.RunAsync(_svc, stream, stream, session, sessionCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch (Exception e) { Audit("session.error", "error", code: e.GetType().Name, session: session); }
            finally
            {
                // Clearing the holder fields before releasing _active means a newcomer that wins
                // the slot never sees the previous holder's session or token source.
                _sessionCts = null; _holder = null;
                _svc.Activity.Closed(session);
                // Releasing the slot is the last state change, after activity is closed, so a
                // polling AcquireAsync sees a fully ended session.
                Volatile.Write(ref _active, 0);
                Audit("session.close", "ok", session: session);
                try { SessionChanged?.Invoke(null); } catch { }
            }
        }
        catch { /* silent per-connection failure */ }
        }
        finally { try { await stream.DisposeAsync().ConfigureAwait(false); } catch { } }
    }

    private async Task Reject(Stream s, string reason, string? who = null)
    {
        Audit("session.refused", "refused", code: reason, client: who);
        // A remembered, visible note that someone KNOCKED AND WAS TURNED AWAY — never silence.
        if (who is not null || reason.StartsWith("busy", StringComparison.Ordinal) ||
            reason.StartsWith("reserved", StringComparison.Ordinal))
            lock (_gate) { _refusals.AddFirst(new RefusalNote(DateTime.UtcNow, who ?? "an unnamed assistant", reason));
                           // The list is capped at MaxRefusalNotes, dropping the oldest, so it
                           // stays 10 entries at most.
                           while (_refusals.Count > MaxRefusalNotes) _refusals.RemoveLast(); }
        // The reason is written even if the client has gone; write failures are ignored and the
        // caller closes the stream.
        try { await WriteLineAsync(s, "ERR " + reason, CancellationToken.None).ConfigureAwait(false); } catch { }
    }

    // ---- audit ----------------------------------------------------------

    private void Audit(string what, string outcome, string? code = null, string session = "-", string? client = null) =>
        _svc.Audit.Write(new AuditEntry(DateTime.UtcNow, session, client, what, null, outcome, code, 0));

    // ---- I/O helpers ----------------------------------------------------

    internal static async Task<string?> ReadLineAsync(Stream s, int max, TimeSpan timeout, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        var buf = new List<byte>(64); var one = new byte[1];
        try
        {
            while (buf.Count < max)
            {
                // Reading one byte at a time never consumes bytes past the newline, which belong
                // to the MCP session on the same stream.
                if (await s.ReadAsync(one.AsMemory(0, 1), cts.Token).ConfigureAwait(false) == 0) return null; // EOF
                // A trailing carriage return is trimmed so CRLF clients parse the same as LF
                // clients.
                if (one[0] == (byte)'\n') return Encoding.ASCII.GetString(buf.ToArray()).TrimEnd('\r');
                buf.Add(one[0]);
            }
        }
        catch (OperationCanceledException) { return null; }   // too slow / disconnected during preamble
        // Reached when max bytes arrive without a newline; the partial line is discarded.
        return null; // line too long
    }

    internal static async Task WriteLineAsync(Stream s, string text, CancellationToken ct)
    {
        byte[] b = Encoding.ASCII.GetBytes(text + "\n");
        await s.WriteAsync(b, ct).ConfigureAwait(false);
        await s.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Is someone already accepting connections on <paramref name="path"/>? (A stale file from a crash
    /// refuses; a live listener accepts.) Used so two SelreRa instances can't both "serve" one socket
    /// while only one token exists — and so we never delete a HEALTHY instance's socket.
    /// </summary>
    private static bool SomeoneListening(string path)
    {
        try
        {
            using var s = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            s.Connect(new UnixDomainSocketEndPoint(path));
            return true;
        }
        catch { return false; }   // refused / not existing = nobody there
    }

    private static void SafeDelete(string p)
    {
        try { if (File.Exists(p)) File.Delete(p); } catch { }
    }

    // ---- POSIX peer credentials (macOS) ---------------------------------

    [DllImport("libc", SetLastError = true)] private static extern int getpeereid(int s, out uint euid, out uint egid);
    [DllImport("libc")] private static extern uint geteuid();

    /// <summary>
    /// Confirms the connecting process runs as the same Unix user (macOS only; elsewhere the token gate suffices).
    /// </summary>
    private static bool PeerIsSameUser(Socket s, out string why)
    {
        why = "";
        // On other platforms only the token and file permissions restrict access.
        if (!OperatingSystem.IsMacOS()) return true;   // other platforms: token gate suffices
        try
        {
            // Pinvoke on the managed Socket's underlying fd.
            if (getpeereid((int)s.SafeHandle.DangerousGetHandle(), out uint peerUid, out _) != 0) { why = "peer credentials unavailable"; return false; }
            if (peerUid != geteuid()) { why = "peer is another user"; return false; }
            return true;
        }
        catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException)
        { why = "peer credentials unavailable"; return false; }   // can't verify → refuse (the token is a backstop)
    }
}
