// The proxy for `--mcp`: SelreRa DCP's own MCP server, over the
// line-delimited JSON-RPC stdio transport a host expects. Tool calls
// are relayed to the bridge the app owns, over its unix socket; the
// rest is answered in here, or forwarded while a connection is held.
// `initialize` and `notifications/initialized` are never relayed: the
// host negotiates the protocol version with this side.
//
// Lifecycle: no app behind the socket means no connection at all, and
// the bridge only exists while Agent Control is on, so the connection
// is made on the first tool call and verified with a handshake, and
// released when nothing has happened for a while. Every failure
// becomes a spoken tool error, never a host error.

using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace SelreRa.Agent.Shim;

public sealed class ShimProxy
{
    // Envelope cap; a line over it ends the read rather than growing forever.
    public const int MaxLineBytes = 4 * 1024 * 1024;

    // The two ways a tool call can fail to reach the bridge: no app
    // behind the socket at all, or a connection that ended before it
    // answered (the app went away, or turned Agent Control off).
    // Named texts so a code is never decoded out of prose.
    public const string NotRunningText =
        "SelreRa DCP is not running, or Agent Control is off, so "
        + "nothing was done. Ask the person at the Mac to open SelreRa "
        + "DCP and turn on View > Agent Control (Read, or Operate "
        + "to validate), then ask again.";
    public const string EndedText =
        "The connection to SelreRa DCP ended before it answered "
        + "(Agent Control was turned off, the person switched to "
        + "another assistant, or the app quit). Ask again: the next "
        + "request reconnects if Agent Control is on.";

    private readonly AgentProduct _product;

    /// <summary>
    /// The shared texts name the default product; the replacement puts this instance's display name
    /// into what the person is told.
    /// </summary>
    private string NotRunning => NotRunningText.Replace("SelreRa DCP", _product.DisplayName);
    private string Ended => EndedText.Replace("SelreRa DCP", _product.DisplayName);

    readonly Stream _in;
    readonly Stream _out;
    readonly string _dir;
    readonly SemaphoreSlim _write = new(1, 1);
    readonly SemaphoreSlim _connectGate = new(1, 1);

    // The host's own handshake, replayed verbatim to each new
    // connection to the app, so the app sees the same client and
    // capabilities the host announced. Without one, a minimal
    // handshake with the negotiated version is sent.
    JsonElement? _initParams;
    string _version = AgentWire.ProtocolVersions[0];
    string? _clientName;
    volatile Conn? _conn;
    int _replay;

    internal ShimProxy(Stream input, Stream output, string directory, AgentProduct? product = null)
    {
        _in = input;
        _out = output;
        _dir = directory;
        _product = product ?? AgentProducts.Dcp;
    }

    // How long the connection is kept after the last use, so
    // consecutive tool calls do not reconnect every time. Overridable
    // for testing.
    public static TimeSpan IdleRelease =>
        int.TryParse(Environment.GetEnvironmentVariable("SELRERA_MCP_SHIM_IDLE"),
                     out int s) && s > 0
            ? TimeSpan.FromSeconds(s) : TimeSpan.FromMinutes(5);

    public static readonly TimeSpan DrainLimit = TimeSpan.FromMinutes(5);

    public async Task RunAsync()
    {
        using CancellationTokenSource stop = new();
        Task idle = IdleLoop(stop.Token);
        try
        {
            LineReader reader = new(_in);
            for (;;)
            {
                byte[]? line = await reader.ReadAsync().ConfigureAwait(false);
                if (line is null) break;
                if (line.Length == 0) continue;
                // Exceptions are caught per line, so malformed input or a failed write ends only
                // that request and the read loop carries on.
                try { await HandleAsync(line).ConfigureAwait(false); }
                catch (Exception) { /* one bad line never kills the session */ }
            }
        }
        finally
        {
            // Host closed stdin: give the bridge up to DrainLimit to
            // answer what is still in flight, then stop the idle task
            // and release the connection.
            DateTime until = DateTime.UtcNow + DrainLimit;
            // The drain loop waits only while a connection with pending requests exists; if
            // ReadAppAsync drops the connection, _conn becomes null and the wait ends early.
            while (_conn is { Pending.IsEmpty: false }
                   && DateTime.UtcNow < until)
                await Task.Delay(50).ConfigureAwait(false);
            stop.Cancel();
            try { await idle.ConfigureAwait(false); } catch { }
            // answerPending is false because the host has already closed stdin, so no answer
            // written now could be read.
            Drop(_conn, answerPending: false);
        }
    }

    async Task HandleAsync(byte[] line)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(line); }
        catch (JsonException)
        {
            // A line that is not JSON still goes to the app when connected, so the app gives the
            // host its own parse error; this side answers only when no app is attached.
            Conn? conn = _conn;
            if (conn is not null) await ForwardAsync(conn, line, null, null).ConfigureAwait(false);
            else await WriteAsync(Error(null, -32700, "Parse error.")).ConfigureAwait(false);
            return;
        }

        using (doc)
        {
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                Conn? conn = _conn;
                if (conn is not null) await ForwardAsync(conn, line, null, null).ConfigureAwait(false);
                else await WriteAsync(Error(null, -32600, "Invalid request: expected one JSON-RPC object per line.")).ConfigureAwait(false);
                return;
            }

            bool hasId = root.TryGetProperty("id", out JsonElement idEl)
                         && idEl.ValueKind is JsonValueKind.Number or JsonValueKind.String;
            string? id = hasId ? idEl.GetRawText() : null;
            string? method = root.TryGetProperty("method", out JsonElement mEl)
                             && mEl.ValueKind == JsonValueKind.String
                           ? mEl.GetString() : null;
            Conn? conn0 = _conn;

            // A line without a string method is a response or notification from the host; it is
            // forwarded while connected and dropped otherwise, because nothing is owed for it.
            if (method is null)  // a response or notification from the host
            {
                if (conn0 is not null) await ForwardAsync(conn0, line, null, null).ConfigureAwait(false);
                return;
            }

            switch (method)
            {
                case "initialize":
                    // An initialize without an id is a notification, so it falls through to the
                    // generic path instead of being answered.
                    if (id is null) break;
                    JsonElement ip = root.TryGetProperty("params", out JsonElement pEl)
                                     && pEl.ValueKind == JsonValueKind.Object
                                   ? pEl.Clone() : default;
                    // The params are cloned because doc is disposed at the end of HandleAsync,
                    // while _initParams is replayed later on each new connection.
                    _initParams = ip.ValueKind == JsonValueKind.Object ? ip : null;
                    _version = AgentWire.Negotiate(ip.ValueKind == JsonValueKind.Object
                        && ip.TryGetProperty("protocolVersion", out JsonElement pv)
                        && pv.ValueKind == JsonValueKind.String ? pv.GetString() : null);
                    _clientName = ClientName(ip);
                    await WriteAsync(InitializeResult(id)).ConfigureAwait(false);
                    return;
                case "notifications/initialized":
                    return;
                case "ping":
                    if (id is null) break;
                    await WriteAsync(Result(id, "{}")).ConfigureAwait(false);
                    return;
                case "tools/list":
                    // While a connection is held, tools/list breaks out and is forwarded, so the
                    // app's live list is used; without one, the bundled catalogue answers.
                    if (id is null || conn0 is not null) break;
                    await WriteAsync(Result(id, LocalToolList(_product))).ConfigureAwait(false);
                    return;
                case "tools/call":
                    if (id is null) break;
                    string? tool = root.TryGetProperty("params", out JsonElement cp)
                                   && cp.ValueKind == JsonValueKind.Object
                                   && cp.TryGetProperty("name", out JsonElement nEl)
                                   && nEl.ValueKind == JsonValueKind.String
                                 ? nEl.GetString() : null;
                    // One reconnect attempt: the connection can drop
                    // between the check and the forward (the app quit,
                    // Agent Control was turned off, the person switched
                    // assistants), and that is a normal answer here,
                    // not a protocol error.
                    for (int attempt = 0; attempt < 2; attempt++)
                    {
                        if (conn0 is null)
                        {
                            string? failure = await ConnectAsync().ConfigureAwait(false);
                            conn0 = _conn;
                            if (failure is not null || conn0 is null)
                            {
                                string text = failure ?? NotRunning;
                                await WriteAsync(ToolError(id, tool, CodeFor(text), text))
                                    .ConfigureAwait(false);
                                return;
                            }
                        }
                        // A false result means the write failed on a dead connection. The id is
                        // removed before Drop so Drop does not also answer it; this call then
                        // either reconnects once or answers with Ended below.
                        if (await ForwardAsync(conn0, line, id, method).ConfigureAwait(false))
                            return;
                        // Removing the id here keeps the host from getting two answers for one
                        // request.
                        conn0.Pending.TryRemove(id, out _);
                        Drop(conn0, answerPending: true);
                        conn0 = null;
                    }
                    await WriteAsync(ToolError(id, tool, CodeFor(Ended), Ended)).ConfigureAwait(false);
                    return;
            }

            // Everything else goes to the bridge while a connection is
            // held; without one, a request is answered as unknown.
            if (conn0 is not null)
            {
                if (!await ForwardAsync(conn0, line, id, method).ConfigureAwait(false))
                    Drop(conn0, answerPending: true);
                return;
            }
            if (id is not null)
                await WriteAsync(Error(id, -32601, "Method not found: " + method + ".")).ConfigureAwait(false);
        }
    }

    // True when the line reached the bridge; false when the app behind
    // that connection went away (the caller decides what an id owes).
    async Task<bool> ForwardAsync(Conn c, byte[] line, string? id, string? method)
    {
        // Only requests are recorded as pending. Notifications and responses carry no id or method
        // here, so nothing is owed for them.
        if (id is not null && method is not null) c.Pending[id] = method;
        c.LastUse = DateTime.UtcNow;
        try
        {
            await c.Send.WaitAsync().ConfigureAwait(false);
            try
            {
                await c.Net.WriteAsync(line).ConfigureAwait(false);
                await c.Net.WriteAsync(new byte[] { (byte)'\n' }).ConfigureAwait(false);
                await c.Net.FlushAsync().ConfigureAwait(false);
            }
            finally { c.Send.Release(); }
            return true;
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException)
        {
            return false;
        }
    }

    // Connect and complete the handshake. Null on success (and _conn is
    // set), otherwise a spoken reason. Connections are serialized: two
    // concurrent faults on a dead server must not make two connections,
    // one of which would be dropped with requests already sent on it.
    async Task<string?> ConnectAsync()
    {
        await _connectGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Rechecked inside the gate: a caller that waited here finds the connection the
            // previous holder made and reuses it.
            if (_conn is not null) return null;  // another caller got there first

            string sock = Path.Combine(_dir, "mcp.sock");
            string tokenFile = Path.Combine(_dir, "token");
            if (!File.Exists(sock) || !File.Exists(tokenFile)) return NotRunning;
            string token;
            try { token = File.ReadAllText(tokenFile).Trim(); }
            catch (Exception) { return NotRunning; }

            Socket socket = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            try
            {
                using CancellationTokenSource cts = new(TimeSpan.FromSeconds(5));
                await socket.ConnectAsync(new UnixDomainSocketEndPoint(sock), cts.Token).ConfigureAwait(false);
            }
            catch (Exception) { socket.Dispose(); return NotRunning; }

            NetworkStream net = new(socket, ownsSocket: true);
            try
            {
                await net.WriteAsync(Encoding.ASCII.GetBytes(AgentWire.Preamble(token, _clientName))).ConfigureAwait(false);
                string? reply = await ReadPreambleReply(net).ConfigureAwait(false);
                if (reply != "OK")
                {
                    await net.DisposeAsync().ConfigureAwait(false);
                    string why = reply is null ? "no reply"
                        : reply.StartsWith("ERR ", StringComparison.Ordinal) ? reply.Substring(4) : reply;
                    // A bridge that will not say yes to this assistant is a
                    // real answer, not down. Busy says so at the tool
                    // boundary, so the model tells the person instead of
                    // retrying: the outcome either way is the person's to
                    // take, not this process's to repeat.
                    if (why.StartsWith("busy: ", StringComparison.Ordinal)
                        || why.StartsWith("reserved: ", StringComparison.Ordinal))
                        return _product.DisplayName + " is in use by another assistant, "
                            + "so nothing was done: " + why.Substring(why.IndexOf(':') + 2);
                    return _product.DisplayName + " refused the connection (" + why + "), so nothing was done.";
                }
            }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException)
            {
                await net.DisposeAsync().ConfigureAwait(false);
                // Any I/O failure during the preamble counts as not running, and the stream is
                // disposed so the socket is released.
                return NotRunning;  // a wrong endpoint (an occupied socket file) is still no Agent Control
            }

            // Each connection gets a fresh replay id (the first is "fp-shim-init-1", then
            // "fp-shim-init-2"), so a late reply from an earlier connection cannot be taken for
            // this one's handshake.
            Conn c = new() { Socket = socket, Net = net, ReplayId = "\"fp-shim-init-" + Interlocked.Increment(ref _replay) + "\"" };
            // The reader starts before the handshake is sent, since the handshake's answer arrives
            // on this stream and Init is completed only by ReadAppAsync.
            c.Reader = Task.Run(() => ReadAppAsync(c));

            string init = "{\"jsonrpc\":\"2.0\",\"id\":" + c.ReplayId + ",\"method\":\"initialize\",\"params\":"
                          + (_initParams?.GetRawText() ?? "{\"protocolVersion\":\"" + _version + "\",\"capabilities\":{},\"clientInfo\":{\"name\":\"selrera-mcp\"}}")
                          + "}";
            if (!await ForwardAsync(c, Encoding.UTF8.GetBytes(init), null, null).ConfigureAwait(false))
                c.Init.TrySetResult("the connection closed");
            // The handshake gets 10 seconds; a null result means accepted, and any string is the
            // reason it was refused.
            string? result = await Task.WhenAny(c.Init.Task, Task.Delay(TimeSpan.FromSeconds(10)))
                             .ConfigureAwait(false) == c.Init.Task
                             ? c.Init.Task.Result : "the app did not answer";
            if (result is not null)
            {
                // answerPending is false because nothing from the host was sent on this connection
                // yet.
                Drop(c, answerPending: false);
                return _product.DisplayName + " did not accept the connection (" + result + "), so nothing was done.";
            }
            if (!await ForwardAsync(c, Encoding.UTF8.GetBytes("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}"), null, null).ConfigureAwait(false))
            {
                Drop(c, answerPending: false);
                return Ended;
            }
            // _conn is published only after the handshake is accepted and
            // notifications/initialized is sent, so host traffic never reaches an app that has not
            // been initialized.
            _conn = c;
            return null;
        }
        finally { _connectGate.Release(); }
    }

    // The app-side stream for one connection: relay every line to the
    // host, feed the replayed handshake to the connection task, and
    // know the app went away (releasing the connection and answering
    // whatever is still pending on it).
    async Task ReadAppAsync(Conn c)
    {
        try
        {
            LineReader reader = new(c.Net);
            for (;;)
            {
                byte[]? line = await reader.ReadAsync().ConfigureAwait(false);
                if (line is null) break;
                string? lineId = null;
                bool response = false, initError = false;
                try
                {
                    using JsonDocument doc = JsonDocument.Parse(line);
                    if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    {
                        lineId = doc.RootElement.TryGetProperty("id", out JsonElement idEl)
                                 && idEl.ValueKind is JsonValueKind.Number or JsonValueKind.String
                                 ? idEl.GetRawText() : null;
                        response = !doc.RootElement.TryGetProperty("method", out _);
                        initError = doc.RootElement.TryGetProperty("error", out _);
                    }
                } catch (JsonException) { /* relayed as-is; the host copes */ }
                // The replayed handshake's reply completes Init and is swallowed, because the host
                // never asked for it and would not recognise the id.
                if (response && lineId == c.ReplayId)
                {
                    c.Init.TrySetResult(initError ? "its handshake was refused" : null);
                    continue;
                }
                if (response && lineId is not null) c.Pending.TryRemove(lineId, out _);
                c.LastUse = DateTime.UtcNow;
                await WriteAsync(line).ConfigureAwait(false);
            }
        }
        catch (Exception) { /* the connection died: the cleanup below says so */ }
        // If the stream ends before the handshake is answered, ConnectAsync is released at once
        // instead of waiting for its 10-second timeout.
        c.Init.TrySetResult("the connection closed");
        Drop(c, answerPending: true);
    }

    // Release a connection (the next tool call reconnects). Answers
    // what was pending on it so a caller never waits on a reply that
    // cannot come.
    void Drop(Conn? c, bool answerPending)
    {
        if (c is null) return;
        // The connection is cleared only if it is still the current one, so dropping a stale
        // connection never discards a newer connection made meanwhile.
        Interlocked.CompareExchange(ref _conn, null, c);
        try { c.Net.Dispose(); } catch { }
        if (!answerPending) return;
        foreach (KeyValuePair<string, string> p in c.Pending.ToArray())
        {
            // TryRemove decides ownership: if ReadAppAsync relays the real reply first, this entry
            // is already gone and no synthetic error is written.
            if (!c.Pending.TryRemove(p.Key, out _)) continue;
            // tools/call gets a tool error result so the model can read why; other requests get a
            // JSON-RPC error with code -32000.
            if (p.Value == "tools/call")
                _ = WriteAsync(ToolError(p.Key, null, CodeFor(Ended), Ended));
            else
                _ = WriteAsync(Error(p.Key, -32000, Ended));
        }
    }

    async Task IdleLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            Conn? c = _conn;
            // A connection with requests still pending on it is never
            // released for being idle: their answers are still due.
            if (c is not null && c.Pending.IsEmpty
                && DateTime.UtcNow - c.LastUse >= IdleRelease)
                Drop(c, answerPending: false);
        }
    }

    // ---- Local answers --------------------------------------------------

    // Writes only complete lines, one at a time, so the host never sees
    // two lines interleaved.
    async Task WriteAsync(string json) => await WriteAsync(Encoding.UTF8.GetBytes(json)).ConfigureAwait(false);

    async Task WriteAsync(byte[] line)
    {
        await _write.WaitAsync().ConfigureAwait(false);
        try
        {
            await _out.WriteAsync(line).ConfigureAwait(false);
            await _out.WriteAsync(new byte[] { (byte)'\n' }).ConfigureAwait(false);
            await _out.FlushAsync().ConfigureAwait(false);
        }
        catch (Exception) { /* host gone: the serve loop's read ends the session */ }
        finally { _write.Release(); }
    }

    static string Result(string id, string resultJson)
        => "{\"jsonrpc\":\"2.0\",\"id\":" + id + ",\"result\":" + resultJson + "}";

    static string Error(string? id, int code, string message) =>
        "{\"jsonrpc\":\"2.0\",\"id\":" + (id ?? "null")
        + ",\"error\":{\"code\":" + code
        + ",\"message\":" + JsonSerializer.Serialize(message) + "}}";

    public string ToolError(string? id, string? tool, string code, string text)
    {
        // dtoVersion 2 always carries the typed code, even on an
        // unknown tool.
        string sc = "{\"dtoVersion\":2,\"tool\":" + JsonSerializer.Serialize(tool ?? "")
                    + ",\"code\":" + JsonSerializer.Serialize(code)
                    + ",\"reason\":" + JsonSerializer.Serialize(text)
                    + ",\"detail\":null}";
        // Hosts before 2025-06-18 must not receive structuredContent
        // they did not negotiate; the content text still says the same
        // thing.
        bool structured = string.CompareOrdinal(_version, "2025-06-18") >= 0;
        return Result(id, "{\"content\":[{\"type\":\"text\",\"text\":"
                          + JsonSerializer.Serialize(sc) + "}]"
                          + (structured ? ",\"structuredContent\":" + sc : "")
                          + ",\"isError\":true}");
    }

    string CodeFor(string text)
    {
        // CodeFor compares the text itself, so NotRunning and Ended must stay the exact strings
        // returned by ConnectAsync.
        if (text == NotRunning) return "agent_off";
        if (text == Ended) return "connection_ended";
        return text.StartsWith(_product.DisplayName + " is in use by another assistant", StringComparison.Ordinal)
            ? "in_use" : "connection_refused";
    }

    string InitializeResult(string id)
    {
        using MemoryStream ms = new();
        using (Utf8JsonWriter w = new(ms))
        {
            w.WriteStartObject();
            w.WriteString("protocolVersion", _version);
            w.WriteStartObject("capabilities");
            w.WriteStartObject("tools");
            w.WriteBoolean("listChanged", false);
            w.WriteEndObject();
            w.WriteEndObject();
            w.WriteStartObject("serverInfo");
            w.WriteString("name", _product.Id);
            w.WriteString("version", typeof(ShimProxy).Assembly.GetName().Version?.ToString() ?? "1.0");
            w.WriteEndObject();
            w.WriteString("instructions", _product.Instructions);
            w.WriteEndObject();
        }
        return Result(id, Encoding.UTF8.GetString(ms.ToArray()));
    }

    public static string LocalToolList() => LocalToolList(AgentProducts.Dcp);

    internal static string LocalToolList(AgentProduct product)
    {
        // Each product's own bundled catalogue: two servers must never
        // share one, or the host's tools would be permanently wrong for
        // one of them.
        string resource = product.Id == AgentProducts.Dcp.Id
            ? "SelreRa.Agent.Shim.tools.json"
            : "SelreRa.Agent.Shim.tools-" + product.Id + ".json";
        using Stream s = typeof(ShimProxy).Assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException("the tool catalogue for " + product.Id + " is missing from selrera-mcp");
        using JsonDocument doc = JsonDocument.Parse(s);
        using MemoryStream ms = new();
        using (Utf8JsonWriter w = new(ms))
        {
            w.WriteStartObject();
            w.WriteStartArray("tools");
            foreach (JsonElement t in doc.RootElement.GetProperty("tools").EnumerateArray())
            {
                w.WriteStartObject();
                w.WriteString("name", t.GetProperty("name").GetString());
                w.WriteString("description", t.GetProperty("description").GetString());
                w.WritePropertyName("inputSchema");
                t.GetProperty("inputSchema").WriteTo(w);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    static string? ClientName(JsonElement p)
    {
        if (p.ValueKind != JsonValueKind.Object
            || !p.TryGetProperty("clientInfo", out JsonElement ci)
            || ci.ValueKind != JsonValueKind.Object) return null;
        string? name = ci.TryGetProperty("name", out JsonElement n)
                       && n.ValueKind == JsonValueKind.String ? n.GetString() : null;
        string? version = ci.TryGetProperty("version", out JsonElement v)
                          && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        // Name and version are joined with a space, for example "host 1.2"; if both are absent the
        // result is null, not an empty string.
        string full = ((name ?? "") + " " + (version ?? "")).Trim();
        return full.Length > 0 ? full : null;
    }

    static async Task<string?> ReadPreambleReply(Stream s)
    {
        StringBuilder sb = new();
        byte[] one = new byte[1];
        using CancellationTokenSource cts = new(TimeSpan.FromSeconds(10));
        while (sb.Length < 1024)
        {
            if (await s.ReadAsync(one, cts.Token).ConfigureAwait(false) == 0)
                return sb.Length == 0 ? null : sb.ToString();
            if (one[0] == '\n') return sb.ToString().TrimEnd('\r');
            sb.Append((char)one[0]);
        }
        return sb.ToString();
    }

    // One live connection to an app. ReplayId is the id of the
    // handshake replayed on it, so its reply is never relayed to the
    // host.
    sealed class Conn
    {
        public required Socket Socket;
        public required NetworkStream Net;
        public Task? Reader;
        public readonly ConcurrentDictionary<string, string> Pending = new(StringComparer.Ordinal);
        public readonly SemaphoreSlim Send = new(1, 1);
        public TaskCompletionSource<string?> Init = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public string ReplayId = "";
        public DateTime LastUse = DateTime.UtcNow;
    }

    // Reads newline-delimited lines with a hard size cap.
    sealed class LineReader
    {
        readonly Stream _s;
        readonly byte[] _buf = new byte[64 * 1024];
        int _start, _end;

        public LineReader(Stream s) => _s = s;

        public async Task<byte[]?> ReadAsync()
        {
            MemoryStream acc = new();
            for (;;)
            {
                // Leftover bytes after a newline stay in _buf between calls, so several lines
                // arriving in one read are returned one at a time.
                int idx = Array.IndexOf(_buf, (byte)'\n', _start, _end - _start);
                if (idx >= 0)
                {
                    acc.Write(_buf, _start, idx - _start);
                    _start = idx + 1;
                    byte[] whole = acc.ToArray();
                    // A trailing CR is stripped so CRLF lines parse the same as LF lines.
                    return whole.Length > 0 && whole[^1] == (byte)'\r' ? whole[..^1] : whole;
                }
                acc.Write(_buf, _start, _end - _start);
                _start = _end = 0;
                // The cap is checked only after buffered bytes are appended, so a line can pass
                // MaxLineBytes by up to one 64 KiB buffer before the read ends.
                if (acc.Length > MaxLineBytes) return null;  // unterminated runaway
                int n;
                try { n = await _s.ReadAsync(_buf.AsMemory()).ConfigureAwait(false); }
                catch (Exception) { return null; }
                // At end of stream, a final line without a newline is still returned, and the next
                // call returns null.
                if (n <= 0) return acc.Length > 0 ? acc.ToArray() : null;
                _end = n;
            }
        }
    }
}
