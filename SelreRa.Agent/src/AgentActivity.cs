using System.Globalization;
using System.Text.Json.Nodes;

namespace SelreRa.Agent;

// The one presentation-side classifier over the agent's own audit stream -- what kind of entry
// this is, what to log about it, whether it earns a "last call" chip -- so the evidence page
// and the rail status can never drift apart.
// Lifecycle entries carry a "session." or "listener." tool name; everything else is a tool call.
// No writer calls this (audit entries stay facts, not interpretation).
public static class AgentActivity
{
    public const string InitializeEntry = "session.initialize";

    // One audit entry's printable form: a lifecycle line ("[agent] a connection was refused (busy)"),
    // or a tool call with its argument summary ("[agent] catalog.list app=dfp -> ok");
    // null when there is nothing to show. IsLifecycle is the one gate every lifecycle presenter shares.
    public static bool IsLifecycle(AuditEntry e) => e.Tool.StartsWith("session.", StringComparison.Ordinal)
        || e.Tool.StartsWith("listener.", StringComparison.Ordinal);
    public record View(string? LogLine, string? ChipLast);

    // One canonical argument string per tool call, cut at MaxLogArgs characters.
    // Read-tier calls that succeeded show nothing; unknown tools, non-read tools and every problem do.
    public static View Describe(AuditEntry e, IReadOnlyList<AgentToolDef> tools, string app = "SelreRa DCP")
    {
        // Lifecycle entries never produce a chip, so the rail's "last call" only ever shows tool
        // calls.
        if (IsLifecycle(e))
        {
            // An initialize entry that did not succeed, and any unknown lifecycle name, yield no
            // line at all.
            string? line = e.Tool switch
            {
                "session.open" => "an agent connected",
                InitializeEntry => e.Outcome == "ok"
                    ? "connected: " + AgentClientName.ChipText(e.Client)
                    : null,
                "session.close" => "the agent disconnected",
                "session.refused" => (e.Client is { Length: > 0 } who ? who + "'s connection was refused (" : "a connection was refused (") + e.Code + ")",
                "session.handover" => "the idle assistant's session was handed to "
                    + (e.Client is { Length: > 0 } to ? to : "another assistant"),
                "session.switch" => "the person switched " + app + " to another assistant",
                _ => null
            };
            // Every lifecycle line carries the [agent] source prefix.
            return new View(line is null ? null : "[agent] " + line, null);
        }
        AgentToolDef? def = tools.FirstOrDefault(t => t.Name == e.Tool);
        // A tool missing from the list counts as worth logging, so an unrecognised name is never
        // silently hidden.
        bool says = def is null || def.Tier != ToolTier.Read;
        bool problem = e.Outcome != "ok";
        // Only a successful read-tier call is dropped; a failed read still shows, because every
        // problem is reported.
        if (!says && !problem) return new View(null, null);
        string args = e.Args is { Count: > 0 } a
            ? " " + string.Join(", ", a.Select(kv => kv.Key + "=" + (kv.Value?.ToJsonString() ?? "null")))
            : "";
        // The cut keeps 160 characters and adds one ellipsis, so a line's argument part is at most
        // 161 characters.
        if (args.Length > MaxLogArgs) args = args[..MaxLogArgs] + "…";    // the service's arg caps run to 4096 chars
        string log = "[agent] " + e.Tool + args + " -> " + e.Outcome + (e.Code is null ? "" : " (" + e.Code + ")");
        // The chip uses local wall-clock time with the invariant culture, so it reads like
        // "14:03:27 catalog.list refused" whatever the user's locale.
        return new View(log, e.Utc.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture)
            + " " + e.Tool + (problem ? " refused" : ""));
    }
    // The cap on one canonical args string in a log line.
    public const int MaxLogArgs = 160;
}
