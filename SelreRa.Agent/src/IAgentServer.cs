using System.Text.Json;

namespace SelreRa.Agent;

/// <summary>
/// What an app's MCP sidecar must provide: the product's tool table and the callbacks
/// around it.
/// </summary>
public interface IAgentServer
{
    /// <summary>Identity + the port pair + the env/path variable names.</summary>
    AgentProduct Product { get; }
    /// <summary>Every tool this app's binary registers.</summary>
    IReadOnlyList<AgentToolDef> Tools { get; }
    /// <summary>
    /// Current access tier the server authorises calls against.
    /// </summary>
    AgentTierState Tier { get; }
    /// <summary>
    /// Log that records calls and refusals, including session refusals made before dispatch.
    /// </summary>
    AgentAuditLog Audit { get; }
    /// <summary>
    /// Per-session activity tracking the server keeps alongside the audit log.
    /// </summary>
    AgentSessionActivity Activity { get; }

    /// <summary>
    /// Version string of the host app the sidecar belongs to.
    /// </summary>
    string AppVersion { get; }
    /// <summary>True while the host app runs a batch that would contend for the same files.</summary>
    bool HasRunningJobs { get; }

    /// <summary>Asks every running job to stand down.</summary>
    void CancelAllJobs();

    /// <summary>Authorise + dispatch one tool call.</summary>
    Task<AgentCallResult> CallAsync(
        string name, IReadOnlyDictionary<string, JsonElement> args, string session, string client, CancellationToken ct);

    /// <summary>The display name the audit log carries for a resolved tool name.</summary>
    string AuditToolName(string name);

    /// <summary>What an unknown tool name returns on this product's surface.</summary>
    AgentCallResult RefuseUnreadable(string name, string session, string client);
    /// <summary>The audit write for a session refused before dispatch.</summary>
    void AuditSessionRefusal(string tool, string code, string session, string client);
}
