/*
 * Runs a loopback WebSocket server for a Premiere panel. It pairs the panel by a six-digit code,
 * sends it build handoffs, and raises the panel's log, progress and result messages as events.
 * Start opens the HttpListener and starts AcceptLoop, which hands each request to Serve. Serve
 * refuses plain HTTP and web origins, checks "hello" codes, and forwards other message types only
 * once that socket has paired. The current panel socket and its version are shared state guarded
 * by _gate: a newly paired socket replaces the old one and closes it. Dispose cancels the token,
 * closes the panel and stops the listener.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SelreRa.Core.Decut;

/// <summary>
/// Decut's own Premiere Pro link.  The panel (<c>decut.premiere</c>, loaded as a
/// CEP panel) connects here over a loopback WebSocket, proves it knows the
/// pairing code, and is then told to build the sequence.  Everything
/// is side effects: a percentage strip, a scrolling log, a success box, a failure
/// box — all relayed from the panel.
/// </summary>
public sealed class DecutPremiereLink : IDisposable
{
    /// <summary>Distinct from any visible port — Decut is not a pixel tool.</summary>
    public const int Port = 47231;
    public const string CodeFileName = "premiere-pairing-code.txt";

    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly object _gate = new();
    /// <summary>
    /// The one socket that SendAsync and PanelConnected target. It is set only after a matching
    /// hello, and it is read and written only under _gate.
    /// </summary>
    private WebSocket? _panel;
    private string _panelVersion = "";
    private readonly int _port;

    /// <summary>Six digits, shown in the Premiere panel and sent back by it.</summary>
    public string PairingCode { get; }
    /// <summary>
    /// These events are raised from Serve's continuations, which use ConfigureAwait(false), so
    /// handlers run on thread-pool threads. ConnectionChanged fires when a panel pairs and when the
    /// paired socket goes away.
    /// </summary>
    public event Action? ConnectionChanged;
    public event Action<string>? PanelLog;
    public event Action<int, int, string>? Progress;
    public event Action<BuildResult>? Result;

    public bool IsRunning { get; private set; }
    public bool PanelConnected
    {
        get { lock (_gate) return _panel is { State: WebSocketState.Open }; }
    }
    public string PanelVersion { get { lock (_gate) return _panelVersion; } }

    public DecutPremiereLink(string pairingCode, int port = Port)
    {
        PairingCode = pairingCode;
        _port = port;
    }

    /// <summary>
    /// Static, so it is shared by every instance and every socket, and only one SendText runs at a
    /// time in the process. This keeps Serve's welcome or refused replies from overlapping a
    /// SendAsync on the same socket.
    /// </summary>
    private static readonly SemaphoreSlim SendLock = new(1, 1);

    /// <summary>The pairing code survives a restart of Decut; a new one each launch would mean reopening the panel every time.</summary>
    public static string LoadOrCreateCode(string folder)
    {
        var path = Path.Combine(folder, CodeFileName);
        try
        {
            var ours = File.ReadAllText(path).Trim();
            // A stored code is reused only if it is exactly six ASCII digits after trimming;
            // anything else falls through to a new code. A missing file throws
            // FileNotFoundException, which is an IOException and is caught.
            if (ours.Length == 6 && ours.All(char.IsAsciiDigit)) return ours;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        // The upper bound is exclusive and D6 pads with zeros, so 4271 becomes "004271". If the
        // write fails, the code is still returned for this run but is not kept.
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        try { Directory.CreateDirectory(folder); File.WriteAllText(path, code); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return code;
    }

    /// <summary>Null once listening; otherwise the reason the port could not be taken — usually another Decut is running.</summary>
    public string? Start()
    {
        // A second call while running does nothing and reports success.
        if (IsRunning) return null;
        try
        {
            _listener.Prefixes.Add("http://127.0.0.1:" + _port + "/");
            _listener.Start();
        }
        catch (HttpListenerException e)
        {
            return "Decut could not listen for the Premiere panel on port " + _port + " (" + e.Message + "). Is another copy of Decut open?";
        }
        IsRunning = true;
        _ = AcceptLoop();
        return null;
    }

    private async Task AcceptLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            // The when filter is tested first, so once cancellation is requested, any exception
            // ends the loop.
            try { ctx = await _listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception) when (_cts.IsCancellationRequested) { break; }
            catch (HttpListenerException) { break; }
            catch (ObjectDisposedException) { break; }
            // Serve is not awaited, so each connection runs its own receive loop alongside the
            // others.
            _ = Serve(ctx);
        }
    }

    /// <summary>
    /// True for an http or https origin, which a browser page announces.  The
    /// panel does not, so a connection from such an origin is refused.
    /// </summary>
    public static bool IsWebOrigin(string? origin)
        => origin is not null
           && (origin.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
               || origin.StartsWith("https://", StringComparison.OrdinalIgnoreCase));

    private async Task Serve(HttpListenerContext ctx)
    {
        // A missing Origin header gives null, which passes, so only requests naming an http or
        // https origin are refused.
        if (!ctx.Request.IsWebSocketRequest || IsWebOrigin(ctx.Request.Headers["Origin"]))
        {
            ctx.Response.StatusCode = 403;
            ctx.Response.Close();
            return;
        }
        WebSocket ws;
        try { ws = (await ctx.AcceptWebSocketAsync(null).ConfigureAwait(false)).WebSocket; }
        catch (Exception) { return; }

        var paired = false;
        try
        {
            while (ws.State == WebSocketState.Open && !_cts.IsCancellationRequested)
            {
                var text = await ReceiveText(ws).ConfigureAwait(false);
                if (text is null) break;
                JsonElement e;
                // Malformed JSON is skipped and the connection stays open.
                try { e = JsonDocument.Parse(text).RootElement; }
                catch (JsonException) { continue; }
                var type = e.TryGetProperty("type", out var tp) ? tp.GetString() ?? "" : "";

                if (type == "hello")
                {
                    var code = e.TryGetProperty("code", out var c) ? c.GetString() ?? "" : "";
                    // Padding to six keeps both arrays the same length: "12345" becomes "12345 ",
                    // which can never equal a digit-only code. A wrong code is answered with
                    // "refused", but the socket stays open and may try again.
                    if (!CryptographicOperations.FixedTimeEquals(
                            global::System.Text.Encoding.ASCII.GetBytes(code.PadRight(6)), global::System.Text.Encoding.ASCII.GetBytes(PairingCode)))
                    {
                        await SendText(ws, JsonSerializer.Serialize(new { type = "refused", reason = "the pairing code does not match the one Decut shows" })).ConfigureAwait(false);
                        continue;
                    }
                    paired = true;
                    WebSocket? old;
                    // The swap happens under the lock, so PanelConnected and SendAsync see either
                    // the old socket or the new one, never a mix.
                    lock (_gate) { old = _panel; _panel = ws; _panelVersion = e.TryGetProperty("panel", out var pv) ? pv.GetString() ?? "" : ""; }
                    // The replaced socket is closed in the background. Its own Serve loop then
                    // ends, and its finally block finds _panel no longer pointing at it, so it
                    // neither clears the new panel nor raises ConnectionChanged.
                    if (old is not null && !ReferenceEquals(old, ws)) _ = Close(old);
                    await SendText(ws, JsonSerializer.Serialize(new { type = "welcome", who = "SelreRa Decut" })).ConfigureAwait(false);
                    ConnectionChanged?.Invoke();
                    continue;
                }
                // Until a hello succeeds on this socket, every other message is dropped without
                // reply.
                if (!paired) continue;

                switch (type)
                {
                    case "log":
                        PanelLog?.Invoke(e.TryGetProperty("line", out var ln) ? ln.GetString() ?? "" : "");
                        break;
                    case "progress":
                        // Missing fields become 0, 0 and "".
                        Progress?.Invoke(
                            e.TryGetProperty("done", out var d) ? d.GetInt32() : 0,
                            e.TryGetProperty("of", out var of) ? of.GetInt32() : 0,
                            e.TryGetProperty("label", out var lb) ? lb.GetString() ?? "" : "");
                        break;
                    case "result":
                        if (e.TryGetProperty("result", out var r)) Result?.Invoke(ParseResult(r));
                        break;
                }
            }
        }
        catch (WebSocketException) { }
        catch (OperationCanceledException) { }
        finally
        {
            bool was;
            // The socket is cleared only if it is still the current panel, and ConnectionChanged
            // follows only in that case.
            lock (_gate) { was = ReferenceEquals(_panel, ws); if (was) _panel = null; }
            try { ws.Dispose(); } catch (Exception) { }
            if (was) ConnectionChanged?.Invoke();
        }
    }

    public static BuildResult ParseResult(JsonElement r)
    {
        // Maps each element of an array property through k. A property that is absent or not an
        // array yields an empty list.
        IReadOnlyList<string> Strings(JsonElement j, string name, Func<JsonElement, string> k) =>
            j.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array
                ? a.EnumerateArray().Select(k).ToList()
                : Array.Empty<string>();
        // Numbers fall back to 0 when absent or not numeric, and Verified is true only for a
        // literal JSON true. An object entry in leftOut such as
        // {"path":"a.mov","reason":"offline"} becomes "a.mov: offline"; a plain string entry is
        // kept as is.
        return new BuildResult(
            r.TryGetProperty("sequence", out var s) ? s.GetString() ?? "" : "",
            r.TryGetProperty("built", out var b) && b.ValueKind == JsonValueKind.Number ? b.GetInt32() : 0,
            r.TryGetProperty("retimed", out var t) && t.ValueKind == JsonValueKind.Number ? t.GetInt32() : 0,
            r.TryGetProperty("verified", out var v) && v.ValueKind == JsonValueKind.True,
            Strings(r, "problems", x => x.GetString() ?? ""),
            Strings(r, "leftOut", x => x.ValueKind == JsonValueKind.Object
                ? (x.TryGetProperty("path", out var p) ? p.GetString() : "") + ": " + (x.TryGetProperty("reason", out var q) ? q.GetString() : "")
                : x.GetString() ?? ""),
            r.TryGetProperty("retimedPlaced", out var rp) && rp.ValueKind == JsonValueKind.Number ? rp.GetInt32() : 0);
    }

    /// <summary>
    /// Hand the handoff to the panel.  Returns false when no panel is connected —
    /// the caller then names the fix instead of silently doing nothing.
    /// </summary>
    public async Task<bool> SendAsync(DecutPremiereHandoff.Handoff handoff, string retimedXmlPath)
    {
        WebSocket? ws;
        lock (_gate) ws = _panel;
        if (ws is null || ws.State != WebSocketState.Open) return false;
        // The handoff JSON from ToJson is spliced in verbatim, while the path goes through
        // JsonSerializer so its quotes and backslashes are escaped.
        var payload = "{\"type\":\"handoff\",\"handoff\":" + DecutPremiereHandoff.ToJson(handoff)
                      + ",\"retimedXmlPath\":" + JsonSerializer.Serialize(retimedXmlPath) + "}";
        // Only a WebSocketException turns into false; any other exception reaches the caller.
        try { await SendText(ws, payload).ConfigureAwait(false); return true; }
        catch (WebSocketException) { return false; }
    }

    private static async Task SendText(WebSocket ws, string text)
    {
        await SendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await ws.SendAsync(global::System.Text.Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None)
                .ConfigureAwait(false);
        }
        finally { SendLock.Release(); }
    }

    private async Task<string?> ReceiveText(WebSocket ws)
    {
        // Frames are read in 16 KiB chunks and collected until EndOfMessage.
        var buf = new byte[16 * 1024];
        using var ms = new MemoryStream();
        WebSocketReceiveResult r;
        do
        {
            r = await ws.ReceiveAsync(buf, _cts.Token).ConfigureAwait(false);
            // A close frame is answered with a closing handshake, and the null return ends Serve's
            // loop.
            if (r.MessageType == WebSocketMessageType.Close) { await Close(ws).ConfigureAwait(false); return null; }
            ms.Write(buf, 0, r.Count);
            // Past 8 MiB the message is abandoned, and the null ends the connection.
            if (ms.Length > 8 * 1024 * 1024) return null; // the panel never sends this much
        }
        while (!r.EndOfMessage);
        return global::System.Text.Encoding.UTF8.GetString(ms.ToArray());
    }

    private static async Task Close(WebSocket ws)
    {
        // Closing is tried only in Open or CloseReceived, and any failure is ignored.
        try { if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived) await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ConfigureAwait(false); }
        catch (Exception) { }
    }

    public void Dispose()
    {
        // Cancelling first makes AcceptLoop's filter break out and aborts any pending ReceiveText,
        // whose token this is.
        _cts.Cancel();
        WebSocket? ws; lock (_gate) { ws = _panel; _panel = null; }
        if (ws is not null) _ = Close(ws);
        // Stop is called only if Start succeeded, but Close always runs.
        try { if (IsRunning) _listener.Stop(); _listener.Close(); } catch (Exception) { }
        IsRunning = false;
    }

    /// <summary>The panel's account of an apply: every number  on the box, every failure named exactly as Premiere said it.</summary>
    public sealed record BuildResult(
        string Sequence, int Built, int Retimed, bool Verified,
        IReadOnlyList<string> Problems, IReadOnlyList<string> LeftOut, int RetimedPlaced = 0);
}
