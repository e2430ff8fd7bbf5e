using System.Text.Json;

namespace SelreRa.Agent;

/// <summary>
/// One tool of a product's surface: what it is called and says about itself, the tier it needs,
/// the lock it runs under (tools sharing a lock run one at a time; the product's own rule may read
/// it too), the input schema its arguments are checked against, and the handler.
/// </summary>
public sealed record AgentToolDef(
    string Name,
    string Description,
    ToolTier Tier,
    object? Lock,
    string InputSchemaJson,
    Func<AgentCall, Task<object?>> Handler);

/// <summary>The arguments of one tool call, already checked against the tool's schema.</summary>
public sealed class AgentCall
{
    public AgentCall(IReadOnlyDictionary<string, JsonElement> args, string session, string? client, CancellationToken ct)
    {
        Args = args;
        Session = session;
        Client = client;
        Ct = ct;
    }

    public IReadOnlyDictionary<string, JsonElement> Args { get; }
    public string Session { get; }
    /// <summary>The name the client introduced itself with, cleaned; null when it gave none.</summary>
    public string? Client { get; }
    public CancellationToken Ct { get; }

    /// <summary>An absent argument and a JSON null both read as null.</summary>
    public string? Str(string name) =>
        Args.TryGetValue(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    public int? Int(string name) =>
        Args.TryGetValue(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : null;

    public bool? Bool(string name) =>
        Args.TryGetValue(name, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? v.GetBoolean() : null;

    public IReadOnlyList<string>? StrList(string name) =>
        Args.TryGetValue(name, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).ToList()
            : null;
}

/// <summary>
/// What one tool call answers: the payload sent to the client, and whether it is a refusal.
/// A refusal that is a protocol error carries its JSON-RPC code and a <c>RefusalDto</c> payload.
/// </summary>
public sealed record AgentCallResult(object Payload, int? RpcError = null, bool IsError = false);

/// <summary>
/// A tool's refusal, with a symbolic code and a sentence for the person; detail carries the app's
/// own words when it has any. Thrown by handlers and the app bridge, and returned by rule checks.
/// </summary>
public sealed class AgentRefusal : Exception
{
    public AgentRefusal(string code, string message, string? detail = null) : base(message)
    {
        Code = code;
        Detail = detail;
    }

    public string Code { get; }
    public string? Detail { get; }
}
