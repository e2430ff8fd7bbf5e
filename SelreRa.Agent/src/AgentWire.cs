using System;
using System.Collections.Generic;
using System.Text;
using SelreRa.Core.Agent;

namespace SelreRa.Agent;

// The application end of the FPMCP/1 wire protocol (agent/wire-protocol.md ==
// Pkg/FPKit/Sources/FPKit/MCP/MCPWire.swift). One preamble line on the socket,
// after which both ends speak the MCP 2025-11-25 stdio framing verbatim.
// Everything here is pure; the bridge and the disk discovery are the thin layer.
public static class AgentWire
{
    public const string ProtocolTag = "FPMCP/1";
    public const string SocketFileName = "mcp.sock";
    public const string TokenFileName = "token";
    public const string Ok = "OK";
    public const string ErrPrefix = "ERR ";
    /// <summary>
    /// Upper bound on the preamble line the socket end reads before the MCP framing starts.
    /// </summary>
    public const int MaxPreambleBytes = 256;
    public const string DirEnvVar = "SELRERA_MCP_DIR"; // per product: SELRERA_MCP_DIR_<PRODUCT>

    public static readonly IReadOnlyList<string> ProtocolVersions =
        new[] { "2025-11-25", "2025-06-18", "2024-11-05" };

    // The shipped default (§21) is the playback product's, reached through the product record.
    public static string ServerName => AgentProducts.Dcp.Id;
    public static string ServerInstructions => AgentProducts.Dcp.Instructions;

    // The DCP's words, kept for its build and tests: the per-product
    // versions are AgentWire.NotRunning(AgentProduct) and
    // AgentWire.DefaultDirectory(AgentProduct), which the Atmos bridge uses
    // for its own product.
    public static string NotRunningMessage => NotRunning(AgentProducts.Dcp);

    public static string NotRunning(AgentProduct p) =>
        p.DisplayName + " is not running, or Agent Control is off. Open " +
        p.DisplayName + " and turn on Agent Control, then try again.";

    public static string DefaultDirectory() => DefaultDirectory(AgentProducts.Dcp);

    public static string DefaultDirectory(AgentProduct p)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // macOS has no ApplicationData folder of its own, so the Library path is built from the
        // home folder.
        var support = OperatingSystem.IsMacOS()
            ? System.IO.Path.Combine(home, "Library", "Application Support")
            : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return System.IO.Path.Combine(support, "DorsaDex", p.DataFolderName, "mcp");
    }

    public static string ResolveDirectory() => ResolveDirectory(AgentProducts.Dcp);

    /// <summary>
    /// Lookup order: the per-product variable, then the shared one, then the default; an empty
    /// variable counts as unset.
    /// </summary>
    public static string ResolveDirectory(AgentProduct p) =>
        Environment.GetEnvironmentVariable("SELRERA_MCP_DIR_" + p.EnvSuffix)
            is { Length: > 0 } pd ? pd :
        Environment.GetEnvironmentVariable(DirEnvVar) is { Length: > 0 } d
            ? d
            : DefaultDirectory(p);

    // §38: the agent's display name may ride along as a third preamble token,
    // base64url (no padding) so the line stays one printable token.
    public const int MaxPreambleNameBytes = 96;

    public static string Preamble(string token) =>
        ProtocolTag + " " + token + "\n";

    public static string Preamble(string token, string? clientName)
    {
        if (string.IsNullOrWhiteSpace(clientName))
            return Preamble(token);
        var bytes = System.Text.Encoding.UTF8.GetBytes(clientName.Trim());
        // The cut may split a multi-byte character; the parser then decodes it with a replacement
        // character rather than failing.
        if (bytes.Length > MaxPreambleNameBytes) // cut on a byte boundary for the cap
            bytes = bytes[..MaxPreambleNameBytes];
        // Base64url without padding: a 96-byte cap gives at most 128 characters, keeping the line
        // under MaxPreambleBytes with a short token.
        var b64 = Convert.ToBase64String(bytes)
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return ProtocolTag + " " + token + " " + b64 + "\n";
    }

    // Returns the token and the optional advertised name, or null when the line
    // is not one of ours at all.
    public static (string token, string? name)? ParsePreamble(string line)
    {
        if (line is null || !line.StartsWith(ProtocolTag + " ", StringComparison.Ordinal))
            return null;
        var parts = line[(ProtocolTag.Length + 1)..]
            .Trim()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A bare tag yields an empty token rather than null, so the caller refuses it as a bad
        // token, not as a foreign line.
        if (parts.Length == 0)
            return ("", null);
        string? name = null;
        if (parts.Length > 1)
            try
            {
                var b64 = parts[1].Replace('-', '+').Replace('_', '/');
                // Restores the stripped padding: a length of 6 gets two '=' to reach 8; a multiple
                // of 4 gets none.
                b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
                name = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(b64));
            }
            catch (FormatException)
            {
                name = null; // an unusable name is no name, not a refused connection
            }
        return (parts[0], name);
    }

    // The single negotiation rule, also the Info.plist consumer's (§21).
    public static string Negotiate(string? requested)
    {
        // Versions are date strings, so ordinal comparison is date order; the list must stay
        // newest first.
        if (requested is null) return ProtocolVersions[0];
        foreach (var v in ProtocolVersions)
            if (string.CompareOrdinal(v, requested) <= 0) return v;
        return ProtocolVersions[0];
    }
}
