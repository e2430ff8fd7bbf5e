using System.Globalization;
using System.Text;
using System.Linq;

namespace SelreRa.Agent;

/// <summary>Escaping for text that came from outside the machine.</summary>
/// <remarks>
/// Two rules set this apart from the convention that string-escaping code in
/// this repo usually follows.
///
/// First, it escapes every character that is not printable ASCII, not only the
/// few a format needs: this text travels over the network through rendezvous
/// and is shown by other agents, so a bidirectional mark, a zero-width
/// character or an invisible letter must not reach the screen or change the
/// reading of a line (trojan source).
///
/// Second, it stops being able to produce a character once the cap is reached:
/// a name changing by one character is a line the person can see.
/// <see cref="AgentClientName.Clean"/> is the same idea extended by one input.
/// </remarks>
public static class AgentText
{
    /// <summary>The caps the product reads with. Other callers stay on <see cref="Escaped"/>.</summary>
    public const int MaxName = 64;

    /// <summary>Added to a reply whose text the receiver escaped.</summary>
    public const string EscapedNote =
        " (the name received has characters that are not printable ASCII, shown as \\uXXXX)";

    public static string? Escaped(string? raw, int max)
    {
        if (string.IsNullOrEmpty(raw)) return null;
        // One extra slot leaves room for the ellipsis that marks a cut.
        var builder = new StringBuilder(Math.Min(raw.Length, max) + 1);
        foreach (var c in raw)
        {
            if (IsPlain(c))
            {
                // A character is written only if it fits whole within max. If it does not, the
                // text stops there with an ellipsis, so a partial escape is never emitted.
                if (builder.Length + 1 > max) return builder.Append('…').ToString();
                builder.Append(c);
            }
            else
            {
                // An escape is six characters wide and goes in all or not at all. With max 64 and
                // 60 characters already written, it does not fit and the text ends.
                if (builder.Length + 6 > max) return builder.Append('…').ToString();
                builder.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
            }
        }
        return builder.ToString();
    }

    /// <summary>True when every character would be left as typed, so escaping would change nothing.</summary>
    /// <remarks>
    /// Exposed so a caller can say it did not change a value rather than
    /// change it silently.
    /// </remarks>
    public static bool IsPlain(string? raw) => raw is null || raw.All(IsPlain);

    /// <summary>
    /// Space and every control or non-ASCII character fall outside this range, which is what makes
    /// them escaped.
    /// </summary>
    private static bool IsPlain(char c) => c >= '!' && c <= '~' && c != '\\';

    /// <summary>
    /// Collapses each run of whitespace to one space and drops leading and trailing whitespace, so
    /// "  a \t b  " becomes "a b". Returns null when nothing visible is left.
    /// </summary>
    public static string? Clean(string? raw, int max)
    {
        if (raw is null) return null;
        var builder = new StringBuilder(Math.Min(raw.Length, max + 1));
        var pendingSpace = false;
        foreach (var c in raw)
        {
            // Controls and invisible characters leave without separating by
            // mistake what the name would otherwise read as one word.
            if (char.IsControl(c) || IsInvisible(c)) continue;
            if (char.IsWhiteSpace(c))
            {
                // A space is held back until a visible character follows, so whitespace at either
                // end never reaches the result.
                pendingSpace = builder.Length > 0;
                continue;
            }
            if (pendingSpace) { builder.Append(' '); pendingSpace = false; }
            builder.Append(c);
            // One past the cap is enough: the ellipsis needs the cut marked.
            if (builder.Length > max) break;
        }
        // Input of only whitespace, controls or invisible characters counts as absent, not as an
        // empty name.
        if (builder.Length == 0) return null;
        if (builder.Length <= max) return builder.ToString();
        // Drop a high surrogate left dangling by the cut rather than emit half
        // a character.
        var end = char.IsHighSurrogate(builder[max - 1]) ? max - 1 : max;
        // The cut result is at most max characters plus the ellipsis.
        return builder.ToString(0, end) + '…';
    }

    private static bool IsInvisible(char c)
    {
        var category = char.GetUnicodeCategory(c);
        // Format covers zero-width and bidirectional marks; line and paragraph separators would
        // break a one-line display.
        return category is UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator or UnicodeCategory.Format;
    }
}
