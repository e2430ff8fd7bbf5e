namespace SelreRa.Agent;

/// <summary>
/// Wire constants shared by every piece of the agent-control channel: the
/// stateless shim the harness launches and the apps that serve the socket.
/// </summary>
internal static class AgentWire
{
    /// <summary>Protocol tag on the first line the shim sends, naming this channel's wire version.</summary>
    public const string ProtocolTag = "FPMCP/1";

    /// <summary>File name of the rendezvous socket inside <see cref="DefaultDirectory()"/>.</summary>
    public const string SocketFileName = "mcp.sock";

    /// <summary>File name of the rendezvous token inside <see cref="DefaultDirectory()"/>.</summary>
    public const string TokenFileName = "token";

    /// <summary>Success reply on the status line after the preamble.</summary>
    public const string Ok = "OK";

    /// <summary>Error-reply prefix on the status line (followed by the reason).</summary>
    public const string ErrPrefix = "ERR ";

    /// <summary>Longest preamble line either side will read before declaring the peer broken.</summary>
    public const int MaxPreambleBytes = 256;

    /// <summary>
    /// Environment override for the rendezvous directory, shared by every
    /// product; a per-product variable with this name plus a suffix wins over it.
    /// </summary>
    public const string DirEnvVar = "SELRERA_MCP_DIR";

    /// <summary>
    /// Largest client name the handshake carries, in bytes. A name is a label,
    /// not an identity: a longer one is cut down rather than refused, so an
    /// unexpected harness can never keep a shim from reaching the app.
    /// </summary>
    public const int MaxPreambleNameBytes = 96;

    /// <summary>
    /// The advice the shim gives when it cannot reach the default app.
    /// </summary>
    public static string NotRunningMessage => NotRunning(AgentProducts.Dcp);

    /// <summary>
    /// That advice as the shim speaks it for one product.
    /// </summary>
    public static string NotRunning(AgentProduct p) =>
        $"{p.DisplayName} is not running, or Agent Control is off. Open {p.DisplayName} and turn on Agent Control, then try again.";

    /// <summary>
    /// The rendezvous directory of the default app when nothing overrides it.
    /// </summary>
    public static string DefaultDirectory() => DefaultDirectory(AgentProducts.Dcp);

    /// <summary>
    /// The rendezvous directory for one app's folder: the current OS user's
    /// application data folder plus
    /// <c>DorsaDex/&lt;<paramref name="p"/>.DataFolderName&gt;/mcp</c>.
    /// </summary>
    public static string DefaultDirectory(AgentProduct p)
    {
        // .NET maps ApplicationData to the ROAMING folder on macOS, where the
        // app's own NSApplicationSupportDirectory resolves to local Application
        // Support (~/Library/Application Support).
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Building the macOS path from the user profile keeps the shim on the same folder the app
        // itself writes to.
        var applicationSupport = OperatingSystem.IsMacOS()
            ? Path.Combine(userProfile, "Library", "Application Support")
            : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // Every product sits under the same vendor folder and differs only by its data folder
        // name, so two apps never share a socket or token.
        return Path.Combine(applicationSupport, "DorsaDex", p.DataFolderName, "mcp");
    }

    /// <summary>
    /// The directory this process should watch for the default app.
    /// </summary>
    public static string ResolveDirectory()
        => ResolveDirectory(AgentProducts.Dcp);

    /// <summary>
    /// The directory this process should watch for one app: the per-app
    /// variable <c>SELRERA_MCP_DIR_&lt;<see cref="AgentProduct.EnvSuffix"/>&gt;</c>
    /// when set and non-empty, else the shared
    /// <see cref="DirEnvVar"/>, else <see cref="DefaultDirectory(AgentProduct)"/>.
    /// </summary>
    public static string ResolveDirectory(AgentProduct p)
    {
        // The per-app variable is checked first so one app can be pointed elsewhere while the
        // others keep the shared override; an empty value counts as unset.
        var own = Environment.GetEnvironmentVariable($"{DirEnvVar}_{p.EnvSuffix}");
        if (own is { Length: > 0 })
            return own;
        var shared = Environment.GetEnvironmentVariable(DirEnvVar);
        return shared is { Length: > 0 } ? shared : DefaultDirectory(p);
    }

    /// <summary>
    /// The first line the shim writes: the protocol tag, a space, the rendezvous token
    /// it read, and a newline.
    /// </summary>
    public static string Preamble(string token) => $"{ProtocolTag} {token}\n";

    /// <summary>
    /// The preamble carrying the client name. A missing or blank name sends
    /// the bare form. The name rides base64url-encoded so it cannot smuggle a
    /// delimiter through the wire's space-separated preamble.
    /// </summary>
    public static string Preamble(string token, string? clientName)
    {
        if (string.IsNullOrWhiteSpace(clientName))
            return Preamble(token);
        // Trimming before encoding means surrounding whitespace never reaches the wire, and a name
        // that is only whitespace was already sent in the bare form.
        var bytes = System.Text.Encoding.UTF8.GetBytes(clientName.Trim());
        // The cut is by bytes, so it can split a multi-byte UTF-8 character; the reader then
        // decodes the broken tail as a replacement character rather than failing.
        if (bytes.Length > MaxPreambleNameBytes)
            bytes = bytes[..MaxPreambleNameBytes];
        // Padding is dropped and '+' and '/' swapped for '-' and '_', so the field holds no space
        // or newline to break the line apart.
        var b64 = Convert.ToBase64String(bytes).TrimEnd('=')
            .Replace('+', '-').Replace('/', '_');
        return $"{ProtocolTag} {token} {b64}\n";
    }

    /// <summary>
    /// Parses a preamble line: the token and the optional base64url client name,
    /// or <c>null</c> for anything that is not the current wire version.
    /// Further fields are ignored. <paramref name="line"/> is the line WITHOUT its newline.
    /// </summary>
    public static (string Token, string? ClientName)? ParsePreamble(string? line)
    {
        // Matching the tag with its trailing space rejects a longer tag such as "FPMCP/10" as well
        // as any other version.
        if (line is null || !line.StartsWith(ProtocolTag + " ", StringComparison.Ordinal))
            return null;
        var fields = line[(ProtocolTag.Length + 1)..].Trim()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A tag followed by nothing yields an empty token rather than null, leaving the token
        // check to refuse it.
        if (fields.Length == 0)
            return ("", null);
        // A name that fails to decode leaves the session unnamed rather than
        // failing the handshake: the harness stays reachable.
        string? name = null;
        if (fields.Length > 1)
        {
            try
            {
                var b64 = fields[1].Replace('-', '+').Replace('_', '/');
                // Restores the padding that encoding dropped: a 6-character field gets 2 '=' to
                // reach 8, and a length that is already a multiple of 4 gets none.
                b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
                name = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(b64));
            }
            catch (FormatException)
            {
                // Only a FormatException is caught; any other exception from decoding still
                // propagates to the caller.
                name = null;
            }
        }
        return (fields[0], name);
    }

    /// <summary>
    /// The server identity the answer presents over <c>initialize</c>.
    /// </summary>
    public static string ServerName => AgentProducts.Dcp.Id;

    /// <summary>
    /// The protocol dates this wire answers for, newest first.
    /// </summary>
    public static readonly IReadOnlyList<string> ProtocolVersions =
        ["2025-11-25", "2025-06-18", "2024-11-05"];

    /// <summary>
    /// The date a request for <paramref name="requested"/> is answered with:
    /// the newest supported date not after it, or the newest date when none
    /// qualifies or nothing was requested (dates are ISO, so plain comparison
    /// is ordering).
    /// </summary>
    public static string Negotiate(string? requested)
    {
        if (requested is null)
            return ProtocolVersions[0];
        // The list runs newest first, so the first date not after the request is the newest one
        // allowed: a request for "2025-07-01" gets "2025-06-18".
        foreach (var p in ProtocolVersions)
            if (string.CompareOrdinal(p, requested) <= 0)
                return p;
        // A request older than every supported date gets the newest one instead of a refusal.
        return ProtocolVersions[0];
    }

    /// <summary>
    /// The apps' description of themselves, sent to connecting clients.
    /// </summary>
    public static string ServerInstructions => AgentProducts.Dcp.Instructions;
}
