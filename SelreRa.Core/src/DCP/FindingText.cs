using System.Text.RegularExpressions;

namespace SelreRa.Core.DCP;

/// <summary>
/// Rewrites finding messages for display; pure string edits, so repeated calls add nothing once the
/// patterns are gone.
/// </summary>
public static class FindingText
{
    // DCP metadata value fields render as ": X / Y" with empty sides when the value is missing.
    private static readonly Regex EmptyBeforeSlash = new(@":\s+/\s", RegexOptions.Compiled);
    private static readonly Regex EmptyAfterSlash  = new(@"\s/\s*$", RegexOptions.Compiled);

    // "(ContentTitle|Title|Name) suggest" reads better as a verb: "Title suggests ...".
    private static readonly Regex Suggest = new(@"\b(ContentTitle|Title|Name) suggest\b",
        RegexOptions.Compiled);

    public static string Clean(string message)
    {
        // Null becomes "" so callers can bind the result directly; an empty string passes through
        // unchanged.
        if (string.IsNullOrEmpty(message)) return message ?? "";

        string result = message;
        // Empty-side markers are only inserted for mismatch messages, where ": X / Y" compares two
        // values.
        if (result.Contains("mismatch", StringComparison.OrdinalIgnoreCase))
        {
            result = EmptyBeforeSlash.Replace(result, ": (empty) / ");
            result = EmptyAfterSlash.Replace(result, " / (empty)");
        }

        result = Suggest.Replace(result, "$1 suggests");
        result = result.Replace(" -- ", " — ");
        return result;
    }
}
