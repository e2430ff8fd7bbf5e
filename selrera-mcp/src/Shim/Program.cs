using SelreRa.Agent;

namespace SelreRa.Agent.Shim;

/// <summary>
/// The piece the harness launches: a stateless MCP bridge. It resolves the
/// chosen app's rendezvous directory and hands stdin/stdout to the proxy
/// that talks to that app's <c>mcp.sock</c> Unix socket.
/// </summary>
public static class Program
{
    /// <summary>Entry point: <c>--version</c> (or <c>-v</c>) prints the
    /// version, <c>--app &lt;id&gt;</c> picks an app, no arguments picks the
    /// default app; anything else exits with 64.</summary>
    public static async Task<int> Main(string[] args)
    {
        // Version is checked before anything else, so any arguments after it are ignored.
        if (args is ["--version", ..] or ["-v", ..])
        {
            // Prints the wire protocol tag as the version, not a build number.
            Console.Out.WriteLine($"selrera-mcp {AgentWire.ProtocolTag}");
            return 0;
        }

        // One shim, any registered product: --app names its endpoint, absent
        // means the default app.
        var target = AgentProducts.Dcp;
        // The pattern needs exactly two arguments; "--app" alone or with extra arguments falls to
        // the usage error below.
        if (args is ["--app", var id])
        {
            target = AgentProducts.Find(id);
            if (target is null)
            {
                await Console.Error.WriteLineAsync(
                    $"selrera-mcp: unknown app \"{id}\"; known: "
                    + string.Join(", ", AgentProducts.All.Select(p => p.Id)) + ".");
                // 64 is the conventional usage-error exit code, shared by both argument errors.
                return 64;
            }
        }
        else if (args.Length > 0)
        {
            await Console.Error.WriteLineAsync(
                "selrera-mcp: takes --app <id> or no arguments (see --version).");
            return 64;
        }
        var shim = new ShimProxy(
            Console.OpenStandardInput(),
            Console.OpenStandardOutput(),
            AgentWire.ResolveDirectory(target),
            target);
        // Returns 0 whatever the session's outcome; only argument errors produce a nonzero exit.
        await shim.RunAsync();
        return 0;
    }
}
