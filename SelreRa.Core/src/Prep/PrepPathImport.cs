using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SelreRa.Core.Prep;

/// <summary>
/// Rewrites Windows paths in imported JSON for use on Linux. The rewrite is
/// conditional and idempotent, so correct files and repeat imports are no-ops.
/// </summary>
public static class PrepPathImport
{
    /// <summary>
    /// Drive form such as "C:\x" or "c:/x"; the separator is required, so a bare "C:" is not
    /// matched.
    /// </summary>
    private static readonly Regex DrivePath = new(@"^[A-Za-z]:[\\/]", RegexOptions.CultureInvariant);
    /// <summary>
    /// UNC form needs a non-empty server name followed by a separator, e.g. "\\server\share".
    /// </summary>
    private static readonly Regex UncPath = new(@"^\\\\[^\\/]+[\\/]", RegexOptions.CultureInvariant);

    public static bool IsWindowsPath(string? value)
        => !string.IsNullOrEmpty(value) && (DrivePath.IsMatch(value) || UncPath.IsMatch(value));

    /// <summary>
    /// Swaps a leading Windows prefix for an absolute Linux one, converting
    /// separators to '/'; null when the value does not live under the prefix.
    /// A prefix ending in a separator (e.g. "D:\") remaps its whole drive.
    /// </summary>
    public static string? Remap(string? value, string fromPrefix, string toPrefix)
    {
        if (string.IsNullOrEmpty(value)
            || string.IsNullOrWhiteSpace(fromPrefix)
            || string.IsNullOrWhiteSpace(toPrefix)) return null;
        // Trailing separators are dropped so "D:\" and "D:" behave alike and the boundary check
        // below sees the separator.
        string from = fromPrefix.Trim().TrimEnd('\\', '/');
        string to = toPrefix.Trim();
        if (to.Length > 1) to = to.TrimEnd('/', '\\'); // keep a lone "/" as-is
        // Prefix comparison ignores case, matching Windows path semantics.
        if (!value.StartsWith(from, StringComparison.OrdinalIgnoreCase)) return null;
        if (value.Length == from.Length) return to;
        // Requires a separator right after the prefix, so "D:\data" does not claim
        // "D:\database\x".
        char boundary = value[from.Length];
        if (boundary is not ('\\' or '/')) return null;
        string rest = value[(from.Length + 1)..].Replace('\\', '/');
        // A root target gives "/rest" instead of "//rest"; e.g. "D:\a\b" with prefix "D:\" and
        // target "/mnt/d" gives "/mnt/d/a/b".
        return to == "/" ? "/" + rest : $"{to}/{rest}";
    }

    /// <summary>Distinct Windows paths found anywhere in the document.</summary>
    public static IReadOnlyList<string> FindWindowsPaths(string json)
    {
        var found = new List<string>();
        // Parse throws on invalid JSON; the visitor returns null so nothing is rewritten.
        Walk(JsonNode.Parse(json)!, s =>
        {
            // Order of first appearance is kept; the duplicate check is exact and case-sensitive.
            if (IsWindowsPath(s) && !found.Contains(s)) found.Add(s);
            return null;
        });
        return found;
    }

    /// <summary>
    /// Candidate prefixes for the paths: the parent folder of each, distinct
    /// case-insensitively and shortest first, leaving out any folder that a
    /// shorter candidate already covers.
    /// </summary>
    public static IReadOnlyList<string> SuggestPrefixes(IEnumerable<string> windowsPaths)
    {
        var dirs = windowsPaths.Select(p =>
        {
            string t = p.TrimEnd('\\', '/');
            int sep = t.LastIndexOfAny(new[] { '\\', '/' });
            // A separator index above 2 keeps a drive root whole: "C:\f.txt" stays as given
            // instead of being cut to "C:".
            return sep > 2 ? t[..sep] : p;
        }).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p => p.Length).ToList();
        var prefixes = new List<string>();
        foreach (string d in dirs)
            if (!prefixes.Any(r => Remap(d, r, "/x") is not null)) prefixes.Add(d);
        return prefixes;
    }

    /// <summary>
    /// Remaps every string value that lives under <paramref name="fromPrefix"/>.
    /// Idempotent — Linux paths pass through Remap untouched.
    /// Returns the rewritten JSON; <paramref name="count"/> the fields changed.
    /// </summary>
    public static string RemapJson(string json, string fromPrefix, string toPrefix, out int count)
    {
        var root = JsonNode.Parse(json);
        int changed = 0;
        Walk(root, s =>
        {
            string? r = Remap(s, fromPrefix, toPrefix);
            if (r is not null) changed++;
            return r;
        });
        count = changed;
        // A JSON null literal parses to a null root, in which case the input is returned
        // unchanged.
        return root?.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) ?? json;
    }

    /// <summary>
    /// Visits every string leaf. A string returned by the visitor replaces
    /// the node in place; null leaves it unchanged. Objects and arrays are
    /// descended into.
    /// </summary>
    private static void Walk(JsonNode? node, Func<string, string?> visit)
    {
        switch (node)
        {
            case JsonObject o:
                // Keys are copied first because assigning o[key] while enumerating the object
                // would invalidate the enumerator.
                foreach (string key in o.Select(kv => kv.Key).ToList())
                {
                    // Only string values go to the visitor; numbers, booleans and nested nodes are
                    // descended into or ignored.
                    if (o[key] is JsonValue v && v.TryGetValue<string>(out string? s))
                    {
                        string? r = visit(s!);
                        if (r is not null) o[key] = r;
                    }
                    else Walk(o[key], visit);
                }
                break;
            case JsonArray a:
                for (int i = 0; i < a.Count; i++)
                {
                    if (a[i] is JsonValue v && v.TryGetValue<string>(out string? s))
                    {
                        string? r = visit(s!);
                        if (r is not null) a[i] = r;
                    }
                    else Walk(a[i], visit);
                }
                break;
        }
    }
}
