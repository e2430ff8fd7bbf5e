using System.Linq;

namespace SelreRa.Agent;

/// <summary>
/// A short friendly name for each host so an id never shows twice across the
/// chip and a header.
///
/// The map is built by matching, not by lookup, because names arrive as
/// "claude-code", "Claude Code", "claude-code-corpus-proof 1.0.0" and a host
/// can change what it sends between versions; the first match wins, so the
/// more specific host comes before a generic one it contains.
/// </summary>
public static class AgentClientName
{
    /// <summary>
    /// The most characters a cleaned client name keeps; a longer name is cut
    /// and ends in an ellipsis.
    /// </summary>
    public const int Max = 40;

    /// <summary>
    /// "Claude Code" with "2.1.12" gives "Claude Code 2.1.12". A missing version leaves only the
    /// trimmed name, and both missing give null through AgentText.Clean.
    /// </summary>
    public static string? Clean(string? name, string? version = null) =>
        AgentText.Clean((name + " " + version).Trim(), Max);

    /// <summary>The chip text for a request's identification: friendly or honest about its absence.</summary>
    /// <remarks>
    /// Both answers name the client rather than returning the bare name:
    /// this text goes somewhere the reader has not asked about ("a request
    /// from client: Claude Code 2.1.12"), and a lowercase name typed by the
    /// person reads like an instruction to assistant rather than text the
    /// client sent.
    /// </remarks>
    public static string ChipText(string? cleaned)
    {
        // An empty string is treated the same as null.
        var name = cleaned is { Length: > 0 } ? cleaned : "(unnamed)";
        return $"client: {name}";
    }

    /// <summary>
    /// A friendly name for what most people call a host, for names the
    /// matcher already holds; any other name is returned as it came.
    /// </summary>
    public static string? Friendly(string? cleaned)
    {
        var name = cleaned is { Length: > 0 } ? cleaned : null;
        if (name is null) return null;
        // Matching is case-insensitive and ordinal, so "Claude Code" and "claude code" find the
        // same entry.
        var lower = name.ToLowerInvariant();
        // These identify automated behaviour rather than a person's client;
        // showing one as a vendor's name would misstate what is calling, and
        // would let two scripts be read as being the same product as a person.
        if (lower.StartsWith("claude-code-corpus-proof", StringComparison.Ordinal) ||
            lower.StartsWith("selrera-bench", StringComparison.Ordinal))
            return "SelreRa bench";
        // The first entry with any matching needle wins. "claude-code 1.0" must hit "Claude Code"
        // before the bare "claude" entry catches it.
        foreach (var (needles, nice) in Known)
        {
            if (needles.Any(n => lower.Contains(n, StringComparison.Ordinal)))
                return nice;
        }
        // An unknown name is returned as it came, with its version still attached.
        return name;
    }

    /// <summary>
    /// A new entry that contains the text of a later needle must go above it, or the later one is
    /// never reached for that name.
    /// </summary>
    private static readonly (string[] Needles, string Nice)[] Known =
    {
        // Before the generic entries they contain; order is the tie-break.
        (new[] { "claude-code", "claude code" }, "Claude Code"),
        (new[] { "claude-ai", "claude desktop", "claude-desktop" }, "Claude Desktop"),
        (new[] { "claude" }, "Claude"),
        (new[] { "bionic" }, "Bionic"),
        (new[] { "lmstudio", "lm-studio", "lm studio" }, "LM Studio"),
        (new[] { "chatgpt", "openai" }, "ChatGPT"),
        (new[] { "perplexity" }, "Perplexity"),
        (new[] { "cursor" }, "Cursor"),
        (new[] { "visual studio code", "vscode" }, "VS Code"),
        (new[] { "goose" }, "Goose"),
    };
}
