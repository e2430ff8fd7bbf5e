namespace SelreRa.Core.DCP;

/// <summary>
/// One review command: an id, a section, the keys, what it does, and the gesture the toolkit
/// wants when the menu shows it.
/// </summary>
/// <remarks>
/// Empty keys mean the shortcut belongs to the menu; the list fills them in from
/// <see cref="MenuGesture" />.
/// </remarks>
public sealed record Shortcut(string Id, string Section, string Keys, string What, string? MenuGesture = null)
{
    /// <summary>The keys split at spaces; keys that start with ~ are one text label and stay one token.</summary>
    public IReadOnlyList<string> Tokens
        => Keys.StartsWith('~') ? [Keys] : Keys.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// A token that is words or a separator rather than a key.
    /// </summary>
    public static bool IsText(string token)
        => token is "/" or "+" or "…" or "then" || token.StartsWith('~');

    /// <summary>Whether token <paramref name="i" /> of <see cref="Tokens" /> is text rather than a key.</summary>
    public bool IsTextAt(int i)
    {
        // Tokens splits the string again on each access, so it is read once here. The recursive
        // call below reaches only lower indexes and stops at index 0.
        var tokens = Tokens;
        // A / between two keys separates alternatives; anywhere else it is the / key.
        return tokens[i] == "/"
            ? i > 0 && i < tokens.Count - 1 && !IsTextAt(i - 1) && !IsText(tokens[i + 1])
            : IsText(tokens[i]);
    }

    /// <summary>
    /// Removes only the leading ~ that marks a text label, such as "~Right-click" shown as
    /// "Right-click". Keys without it are returned unchanged.
    /// </summary>
    public static string Display(string token) => token.StartsWith('~') ? token[1..] : token;

    public bool Matches(string filter)
    {
        // An empty or blank filter shows every shortcut.
        if (string.IsNullOrWhiteSpace(filter)) return true;
        // Keys are searched along with the description and section, so typing a glyph such as ⌥ or
        // a key name such as "esc" finds entries. Gesture-only entries can be found by their
        // glyphs because All has already filled their keys in.
        var haystack = (What + " " + Section + " " + Keys).ToLowerInvariant();
        // Every word of the filter must occur somewhere, in any order and as part of a word. For
        // example, "jump ten" matches "Jump back ten seconds". Case is ignored on both sides.
        return filter.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .All(haystack.Contains);
    }
}
