using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using SelreRa.Core.Agent.Dto;

namespace SelreRa.Agent;

/// <summary>
/// The line-delimited JSON-RPC conversation with one agent client (stdio child process or pipe peer),
/// speaking the MCP wire. Lifecycle and MCP metadata come from AgentWire; this class is the live
/// runtime that wires that dialect to the agent service.
///
/// Hardening: bounded messages (one per line, 1 MiB), bounded concurrency (8 in flight), client
/// cancellation, no unbounded readers. Protocol errors are reserved for what the request actually is:
/// malformed JSON-RPC, an unknown method, bad tool-call parameters, too many or duplicate requests.
/// Every protocol refusal is recorded as one session audit line, and the session itself writes an
/// initialize line.
/// </summary>
public static class AgentMcpSession
{
    /// <summary>One JSON-RPC message per line, and this is its largest well-formed body; a longer line
    /// is not granted a partial body and is refused in-band before the session closes. Real requests
    /// are a few hundred bytes — 1 MiB only bounds what a buggy peer can make this process hold.</summary>
    public const int MaxMessageBytes = 1024 * 1024;

    /// <summary>Requests answered at once; further ones are refused in-band, not queued behind reads.</summary>
    public const int MaxInFlight = 8;

    /// <summary>
    /// Requests the read loop holds unanswered at once — the in-flight handlers and the cheap ones
    /// (ping, initialize, tools/list) alike. A dead peer that stops reading while its end of the pipe
    /// still accepts writes backs the response writer up; once that write fills the pipe the write
    /// lock stays held and every later response queues behind it, so the count of unanswered requests
    /// only grows while the peer sends. Past this the session waits for one of them to finish and,
    /// if none does, says so and stops.
    /// </summary>
    public const int MaxOutstanding = 64;

    /// <summary>
    /// How long the read loop waits, once <see cref="MaxOutstanding"/> requests are unanswered, for any
    /// of them to complete before declaring the peer dead.
    /// </summary>
    internal static TimeSpan OutstandingWait { get; set; } = TimeSpan.FromSeconds(30);

    public static string ServerName => AgentWire.ServerName;

    public static IReadOnlyList<string> ProtocolVersions => AgentWire.ProtocolVersions;

    public static string Instructions => AgentWire.ServerInstructions;

    /// <summary>
    /// The tool list as the host serves it, read from the service's own Tools.
    /// </summary>
    public static List<McpToolInfo> ToolList(IAgentServer svc) =>
        svc.Tools.Select(t => new McpToolInfo(
            t.Name,
            t.Description,
            JsonDocument.Parse(t.InputSchemaJson).RootElement.Clone())).ToList();

    /// <summary>
    /// The requested protocol version if this runtime speaks it, else the version preferred. A client
    /// that finds the reply unacceptable disconnects by protocol — that is what "work or disconnect"
    /// means.
    /// </summary>
    public static string Negotiate(string? requested) => AgentWire.Negotiate(requested);

    /// <summary>
    /// Structured results are standardized as structuredContent in 2025-06-18; on a session that
    /// negotiated an earlier revision only the text content block is sent.
    /// </summary>
    public static bool HasStructuredContent(string version) => string.CompareOrdinal(version, "2025-06-18") >= 0;

    /// <summary>Serves one client until it disconnects or cancels. The caller owns both streams.</summary>
    public static Task RunAsync(IAgentServer svc, Stream input, Stream output, string sessionId, CancellationToken ct) =>
        new Conn(svc, input, output, sessionId).RunAsync(ct);

    private sealed class Conn
    {
        // Responses are written only through SendAsync's lock, so output never interleaves.
        private readonly SemaphoreSlim _write = new(1, 1);
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _inflight = new(StringComparer.Ordinal);

        readonly IAgentServer _svc;
        readonly Stream _in;
        readonly Stream _out;
        readonly string _session;
        readonly List<McpToolInfo> _tools;
        string? _version;
        string? _client;
        int _initialized;   // nonzero once the first initialize is in flight or done; a second is refused

        public Conn(IAgentServer svc, Stream input, Stream output, string session)
        {
            _svc = svc; _in = input; _out = output; _session = session;
            _tools = ToolList(svc);
        }

        public async Task RunAsync(CancellationToken ct)
        {
            var handlers = new List<Task>();
            try
            {
                var reader = new LineReader(_in, MaxMessageBytes);
                while (!ct.IsCancellationRequested)
                {
                    byte[]? line;
                    try { line = await reader.ReadLineAsync(ct).ConfigureAwait(false); }
                    catch (MessageTooLargeException)
                    {
                        await RefuseAsync(null, -32600,
                            $"Message larger than {MaxMessageBytes} bytes; the session is closed.",
                            AgentDispatcher.AuditRpcName(null), "message_too_large", ct).ConfigureAwait(false);
                        return;
                    }
                    if (line is null) break;                       // client closed its end
                    // A line of only spaces, tabs and carriage returns is skipped without a reply
                    // or an audit line; an empty line between two newlines also matches because
                    // All is true on an empty array.
                    if (line.All(b => b is (byte)' ' or (byte)'\t' or (byte)'\r')) continue;   // keepalive blank lines

                    // Finished handlers need no further tracking.
                    handlers.RemoveAll(h => h.IsCompleted);
                    if (handlers.Count >= MaxOutstanding)
                    {
                        // A peer that stops reading leaves every reply queued behind a blocked write.
                        // Wait for any outstanding request to finish; if none does within
                        // OutstandingWait, say so within a short grace period and stop.
                        var firstCompletion = Task.WhenAny(handlers);
                        // The delay runs on ct, so teardown ends the wait at once; the check right
                        // after tells that from a real timeout.
                        if (await Task.WhenAny(firstCompletion, Task.Delay(OutstandingWait, ct)).ConfigureAwait(false)
                            != firstCompletion)
                        {
                            ct.ThrowIfCancellationRequested();          // real teardown: answer nothing
                            // The refusal is written through the same write lock that is
                            // presumably wedged, so it gets two seconds and then the loop stops
                            // either way.
                            using var linger = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                            using var link = CancellationTokenSource.CreateLinkedTokenSource(ct, linger.Token);
                            try
                            {
                                await RefuseAsync(null, -32000,
                                    $"{MaxOutstanding} requests are unanswered and none finished (is the client reading its replies?); "
                                    + "the session is closed.",
                                    AgentDispatcher.AuditRpcName(null), "outstanding_limit", link.Token).ConfigureAwait(false);
                                return;
                            }
                            catch { return; }                           // the refusal could not be written either
                        }
                        // Reached only when one handler finished, so the list drops below
                        // MaxOutstanding and this line can be handled.
                        handlers.RemoveAll(h => h.IsCompleted);
                    }
                    var handle = HandleLineAsync(line, ct);
                    // A handler that completed synchronously, such as one refused at once, is
                    // never tracked and never counts toward MaxOutstanding.
                    if (!handle.IsCompleted) handlers.Add(handle);
                    // else: a handler that already finished leaves nothing for teardown to wait for.
                    line = null;                                   // the bounded line lives one turn of the loop
                }
            }
            finally
            {
                // Requests blocked on a client that will never answer must not hold the host open
                // after the pipe is gone: cancel them, then give them a short moment to unwind. A
                // wedged write lock or a still-running handler must not pin session teardown forever.
                foreach (var cts in _inflight.Values)
                {
                    // A source can already be disposed by a handler that just finished; that is
                    // ignored so every other one is still cancelled.
                    try { cts.Cancel(); } catch { }
                }
                try
                {
                    // Teardown waits at most five seconds, then returns even if handlers are still
                    // running; the delay ignores ct because ct is usually already cancelled here.
                    await Task.WhenAny(
                        Task.WhenAll(handlers),
                        Task.Delay(TimeSpan.FromSeconds(5), CancellationToken.None)).ConfigureAwait(false);
                }
                catch { }
            }
        }

        private async Task HandleLineAsync(byte[] line, CancellationToken ct)
        {
            try { await HandleCoreAsync(line, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { }   // session ended under it
            catch (Exception) { }                    // one bad message never tears the session down
        }

        private async Task HandleCoreAsync(byte[] line, CancellationToken ct)
        {
            JsonDocument doc;
            try { doc = JsonDocument.Parse(line); }
            catch (JsonException)
            {
                await RefuseAsync(null, -32700, "Parse error.", AgentDispatcher.AuditRpcName(null), "parse_error", ct).ConfigureAwait(false);
                return;
            }
            using (doc)
            {
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    await RefuseAsync(null, -32600, "Invalid request: expected one JSON-RPC object per line.",
                        AgentDispatcher.AuditRpcName(null), "invalid_request", ct).ConfigureAwait(false);
                    return;
                }
                var hasId = root.TryGetProperty("id", out var idEl);
                // Only string and number ids are accepted; an id of null, an object or a bool
                // counts as present but unusable and is refused below with a null id.
                JsonElement? id = hasId && idEl.ValueKind is (JsonValueKind.String or JsonValueKind.Number)
                    ? idEl.Clone() : null;

                // A response to a request the host made: nothing to do.
                if ((root.TryGetProperty("result", out _) || root.TryGetProperty("error", out _))
                    && !root.TryGetProperty("method", out _)) return;

                // This runs after the response check above, so a malformed reply from the client
                // is silently dropped rather than answered.
                if (hasId && id is null)
                {
                    await RefuseAsync(null, -32600, "Invalid request: id must be a string or a number.",
                        AgentDispatcher.AuditRpcName(MethodForAudit(root)), "invalid_id", ct).ConfigureAwait(false);
                    return;
                }
                if (!root.TryGetProperty("jsonrpc", out var v) || v.ValueKind != JsonValueKind.String || !v.ValueEquals("2.0"))
                {
                    await RefuseAsync(id, -32600, "Invalid request: \"jsonrpc\" must be \"2.0\".",
                        AgentDispatcher.AuditRpcName(MethodForAudit(root)), "invalid_request", ct).ConfigureAwait(false);
                    return;
                }
                if (!root.TryGetProperty("method", out var m) || m.ValueKind != JsonValueKind.String)
                {
                    // Without a usable id the message was a malformed notification or a reply, and
                    // JSON-RPC forbids answering either.
                    if (id is not null && !root.TryGetProperty("result", out _) && !root.TryGetProperty("error", out _))
                        await RefuseAsync(id, -32600, "Invalid request: no method.",
                            AgentDispatcher.AuditRpcName(null), "invalid_request", ct).ConfigureAwait(false);
                    return;
                }
                // The method is client-supplied text: it can fail to transcode (lone surrogates),
                // and an unreadable method is refused in-band like any other invalid request.
                string? method;
                try { method = m.GetString(); }
                catch (InvalidOperationException)
                {
                    await RefuseAsync(id, -32600, "Invalid request: the method is not valid UTF-8 text.",
                        AgentDispatcher.AuditRpcName("(unreadable)"), "invalid_request", ct).ConfigureAwait(false);
                    return;
                }
                var p = root.TryGetProperty("params", out var pEl) && pEl.ValueKind == JsonValueKind.Object
                    ? pEl.Clone() : default;

                // Notifications never get a response, not even for an unknown method, and they
                // skip the initialization check.
                if (id is null)   // a notification
                {
                    if (method == "notifications/cancelled"
                        && p.ValueKind == JsonValueKind.Object
                        && p.TryGetProperty("requestId", out var rid)
                        && _inflight.TryGetValue(rid.GetRawText(), out var cts))
                    {
                        // Cancel can throw ObjectDisposedException if the call finished and
                        // disposed its source between lookup and here; that race means nothing is
                        // left to cancel.
                        try { cts.Cancel(); } catch { }
                    }
                    return;                    // initialized, and every other notification: no response
                }

                // initialize and ping are served before the session has a version; every other
                // method needs initialize to have completed.
                switch (method)
                {
                    case "initialize":
                        await InitializeAsync(id.Value, p, ct).ConfigureAwait(false);
                        return;
                    case "ping":
                        await SendResultAsync(id.Value, w => { w.WriteStartObject(); w.WriteEndObject(); }, ct).ConfigureAwait(false);
                        return;
                }
                // _version is set only after the initialize claim succeeds, so a request racing a
                // first initialize still in flight is refused as not initialized.
                if (_version is null)
                {
                    await RefuseAsync(id, -32600, "Invalid request: the session is not initialized; send initialize first.",
                        AgentDispatcher.AuditRpcName(method), "not_initialized", ct).ConfigureAwait(false);
                    return;
                }
                switch (method)
                {
                    case "tools/list":
                        await SendResultAsync(id.Value, WriteToolList, ct).ConfigureAwait(false);
                        return;
                    case "tools/call":
                        await CallAsync(id.Value, p, ct).ConfigureAwait(false);
                        return;
                    default:
                        await RefuseAsync(id, -32601, $"Method not found: {AgentText.Escaped(method, 80) ?? "(none)"}.",
                            AgentDispatcher.AuditRpcName(method), "method_not_found", ct).ConfigureAwait(false);
                        return;
                }
            }
        }

        private static string? MethodForAudit(JsonElement root)
        {
            try
            {
                // Used only to label audit lines for requests already being refused, so an
                // unreadable method still yields a label instead of a throw.
                return root.TryGetProperty("method", out var m) && m.ValueKind == JsonValueKind.String
                    ? m.GetString() : null;
            }
            catch (InvalidOperationException) { return "(unreadable)"; }
        }

        /// <summary>A protocol refusal and the one session line recording it, answered together.</summary>
        private Task RefuseAsync(JsonElement? id, int rpc, string message, string? auditTool, string auditCode, CancellationToken ct)
        {
            // The audit line is written before the reply is attempted, so a refusal is recorded
            // even when the send fails.
            _svc.AuditSessionRefusal(auditTool, auditCode, _session, _client);
            return SendErrorAsync(id, rpc, message, ct);
        }

        private async Task InitializeAsync(JsonElement id, JsonElement p, CancellationToken ct)
        {
            string? requested = p.ValueKind == JsonValueKind.Object
                && p.TryGetProperty("protocolVersion", out var pv) && pv.ValueKind == JsonValueKind.String
                ? pv.GetString() : null;
            var version = Negotiate(requested);

            // One session, one initialize. Atomic so two initialize lines in flight cannot both win.
            if (Interlocked.CompareExchange(ref _initialized, 1, 0) != 0)
            {
                await RefuseAsync(id, -32600, "Invalid request: the session is already initialized.",
                    AgentDispatcher.AuditRpcName("initialize"), "already_initialized", ct).ConfigureAwait(false);
                return;
            }

            if (p.ValueKind == JsonValueKind.Object
                && p.TryGetProperty("clientInfo", out var ci) && ci.ValueKind == JsonValueKind.Object)
            {
                string? nm = ci.TryGetProperty("name", out var e) && e.ValueKind == JsonValueKind.String
                    ? e.GetString() : null;
                string? ver = ci.TryGetProperty("version", out var ev) && ev.ValueKind == JsonValueKind.String
                    ? ev.GetString() : null;
                _client = AgentClientName.Clean(nm, ver);
            }
            _version = version;

            // The lifecycle handshake is a session event too: a client that connects and never calls a
            // tool still leaves a trace of the conversation existing.
            try
            {
                // Written before the reply so the session line exists even if the client
                // disconnects on reading it.
                _svc.Audit.Write(new AuditEntry(DateTime.UtcNow, _session, _client, "session.initialize", (JsonObject?)null, "ok", null, 0));
            }
            catch { /* auditing must never block the handshake */ }

            await SendResultAsync(id, w =>
            {
                w.WriteStartObject();
                w.WriteString("protocolVersion", version);
                w.WriteStartObject("capabilities");
                w.WriteStartObject("tools"); w.WriteBoolean("listChanged", false); w.WriteEndObject();
                w.WriteEndObject();
                w.WriteStartObject("serverInfo");
                w.WriteString("name", _svc.Product.Id);
                w.WriteString("version", _svc.AppVersion);
                w.WriteEndObject();
                w.WriteString("instructions", _svc.Product.Instructions);
                w.WriteEndObject();
            }, ct).ConfigureAwait(false);
        }

        private void WriteToolList(Utf8JsonWriter w)
        {
            w.WriteStartObject();
            w.WriteStartArray("tools");
            foreach (var t in _tools)
            {
                w.WriteStartObject();
                w.WriteString("name", t.Name);
                w.WriteString("description", t.Description);
                w.WritePropertyName("inputSchema");
                t.InputSchema.WriteTo(w);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }

        private async Task CallAsync(JsonElement id, JsonElement p, CancellationToken ct)
        {
            if (p.ValueKind != JsonValueKind.Object || !p.TryGetProperty("name", out var nameEl)
                || nameEl.ValueKind != JsonValueKind.String)
            {
                await RefuseAsync(id, -32602, "Invalid params: tools/call needs a tool name.",
                    _svc.AuditToolName(null), "invalid_params", ct).ConfigureAwait(false);
                return;
            }
            string? name = null;
            var args = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            try
            {
                name = nameEl.GetString();
                if (p.TryGetProperty("arguments", out var argsEl))
                {
                    if (argsEl.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var prop in argsEl.EnumerateObject())
                            args[prop.Name] = prop.Value.Clone();
                    }
                    else if (argsEl.ValueKind != JsonValueKind.Null)
                    {
                        await RefuseAsync(id, -32602, "Invalid params: arguments must be an object.",
                            _svc.AuditToolName(name), "invalid_params", ct).ConfigureAwait(false);
                        return;
                    }
                }
            }
            catch (InvalidOperationException)
            {
                // GetString throws on text that cannot be transcoded, in the name or, via
                // EnumerateObject, in an argument key. name may still be null if the name itself
                // was the unreadable part.
                var refusal = _svc.RefuseUnreadable(name, _session, _client);
                await SendErrorAsync(id, refusal.RpcError ?? -32602,
                    ((RefusalDto)refusal.Payload).Reason, ct).ConfigureAwait(false);
                return;
            }

            // The id's raw text: "1" the string and 1 the number stay distinct ids, so a numeric id
            // cannot cancel a string id's request as though it were the same one.
            var key = id.GetRawText();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source is created first so the same instance that the table holds is the
            // one passed to the service call and disposed when this method leaves.
            if (_inflight.Count >= MaxInFlight)
            {
                await RefuseAsync(id, -32000,
                    $"Too many requests in flight (at most {MaxInFlight}); wait for one to finish.",
                    _svc.AuditToolName(name), "too_many_requests", ct).ConfigureAwait(false);
                return;
            }
            // TryAdd is the single atomic claim on the id; the count check above is not atomic
            // with it, so concurrent calls can briefly push the table a little past MaxInFlight.
            if (!_inflight.TryAdd(key, cts))
            {
                await RefuseAsync(id, -32000, "A request with this id is already in flight; use a new id.",
                    _svc.AuditToolName(name), "duplicate_id", ct).ConfigureAwait(false);
                return;
            }
            try
            {
                AgentCallResult result = await _svc.CallAsync(name!, args, _session, _client, cts.Token).ConfigureAwait(false);
                // A cancel from notifications/cancelled trips cts but not ct; in that case the
                // client is owed no reply. When the session itself is ending, ct is also set and
                // the send below fails on its own.
                if (cts.IsCancellationRequested && !ct.IsCancellationRequested) return;  // client asked; no reply owed

                if (result.RpcError is { } code)
                {
                    await SendErrorAsync(id, code, ((RefusalDto)result.Payload).Reason, ct).ConfigureAwait(false);
                    return;
                }
                // Serialize from the payload's runtime type so all of its own properties are written.
                var element = JsonSerializer.SerializeToElement(result.Payload, result.Payload.GetType(), AgentDispatcher.Json);
                // structuredContent must be an object, so a payload that serializes to an array or
                // scalar is sent only as the text block even on a new enough session.
                bool structured = HasStructuredContent(_version!) && element.ValueKind == JsonValueKind.Object;
                await SendResultAsync(id, w =>
                {
                    w.WriteStartObject();
                    w.WriteStartArray("content");
                    w.WriteStartObject();
                    w.WriteString("type", "text");
                    // The text block carries the payload JSON itself as a string, so older clients
                    // still receive the full result.
                    w.WriteString("text", element.GetRawText());
                    w.WriteEndObject();
                    // A payload carrying an image also rides as MCP's native image block.
                    if (result.Payload is SelreRa.Core.Agent.Dto.IAgentImage image && image.ImageBytes.Length > 0)
                    {
                        w.WriteStartObject();
                        w.WriteString("type", "image");
                        w.WriteBase64String("data", image.ImageBytes);
                        w.WriteString("mimeType", image.ImageMime);
                        w.WriteEndObject();
                    }
                    w.WriteEndArray();
                    if (structured) { w.WritePropertyName("structuredContent"); element.WriteTo(w); }
                    w.WriteBoolean("isError", result.IsError);
                    w.WriteEndObject();
                }, ct).ConfigureAwait(false);
            }
            finally { _inflight.TryRemove(key, out _); }
        }

        private Task SendResultAsync(JsonElement id, Action<Utf8JsonWriter> result, CancellationToken ct) =>
            SendAsync(w =>
            {
                w.WriteStartObject();
                w.WriteString("jsonrpc", "2.0");
                w.WritePropertyName("id"); id.WriteTo(w);
                w.WritePropertyName("result"); result(w);
                w.WriteEndObject();
            }, ct);

        /// <summary><paramref name="id"/> null writes the null id required when no request id could be read.</summary>
        private Task SendErrorAsync(JsonElement? id, int code, string message, CancellationToken ct) =>
            SendAsync(w =>
            {
                w.WriteStartObject();
                w.WriteString("jsonrpc", "2.0");
                w.WritePropertyName("id");
                if (id is { } i) i.WriteTo(w);
                else w.WriteNullValue();
                w.WriteStartObject("error");
                w.WriteNumber("code", code);
                w.WriteString("message", message);
                w.WriteEndObject();
                w.WriteEndObject();
            }, ct);

        private async Task SendAsync(Action<Utf8JsonWriter> write, CancellationToken ct)
        {
            var buf = new ArrayBufferWriter<byte>(512);
            using (var w = new Utf8JsonWriter(buf)) write(w);
            // The message is fully serialized before taking the lock, so the lock is held only for
            // the write itself, and a writer callback that throws never holds it.
            await _write.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Body, newline and flush go out under one lock hold so each response is exactly
                // one line and two responses never interleave.
                await _out.WriteAsync(buf.WrittenMemory, ct).ConfigureAwait(false);
                await _out.WriteAsync(NewLine, ct).ConfigureAwait(false);
                await _out.FlushAsync(ct).ConfigureAwait(false);
            }
            catch (IOException) { /* client went away mid-write; the read loop will end too */ }
            catch (ObjectDisposedException) { }
            finally { _write.Release(); }
        }

        private static readonly ReadOnlyMemory<byte> NewLine = new byte[] { (byte)'\n' };
    }

    internal sealed class MessageTooLargeException : Exception { }

    /// <summary>Line reader bounded per message: refuses a line longer than max instead of buffering all of it.</summary>
    internal sealed class LineReader
    {
        private readonly Stream _s;
        private readonly int _max;
        /// <summary>
        /// 64 KiB per read; a line longer than that is assembled across several reads up to the
        /// message limit.
        /// </summary>
        private readonly byte[] _buf = new byte[64 * 1024];   // heap, not a stack alloc in an async method
        private int _start, _end;

        public LineReader(Stream s, int max) { _s = s; _max = max; }

        public async Task<byte[]?> ReadLineAsync(CancellationToken ct)
        {
            var acc = new ArrayBufferWriter<byte>();
            while (true)
            {
                if (_start < _end)
                {
                    // The search is limited to the unread window, so bytes from earlier reads left
                    // beyond _end are never mistaken for a newline.
                    int nl = Array.IndexOf(_buf, (byte)'\n', _start, _end - _start);
                    int take = (nl >= 0 ? nl : _end) - _start;
                    // The bound is checked before copying, so acc never grows past _max. With _max
                    // 1 MiB, a newline-free stream fails after 1,048,576 bytes plus at most one 64
                    // KiB chunk read, not after it is fully buffered.
                    if (acc.WrittenCount + take > _max) throw new MessageTooLargeException();
                    acc.Write(_buf.AsSpan(_start, take));
                    _start += take;
                    if (nl >= 0)
                    {
                        // The newline is consumed but not included, so the returned bytes are the
                        // message body alone; a preceding '\r' stays and is left to the JSON
                        // parser or the blank-line check.
                        _start++;                                   // skip the newline
                        return acc.WrittenSpan.ToArray();
                    }
                }
                // Everything from _start to _end was either copied into acc or returned with a
                // line, so the whole 64 KiB buffer is free for the next read. A line spanning
                // several reads accumulates in acc, never in _buf.
                _start = _end = 0;   // release the consumed prefix before reading more
                int n = await _s.ReadAsync(_buf, ct).ConfigureAwait(false);
                // End of stream: a final line without a trailing newline is still returned whole,
                // and null only when nothing is pending, which is what the read loop treats as the
                // client closing.
                if (n == 0) return acc.WrittenCount > 0 ? acc.WrittenSpan.ToArray() : null;
                _end = n;
            }
        }
    }
}
