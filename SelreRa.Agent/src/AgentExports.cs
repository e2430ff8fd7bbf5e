using SelreRa.Core.IO;

namespace SelreRa.Agent;

/// <summary>
/// How an agent export is named and written: under the output policy's folder, never replacing a
/// file; a taken name gets " (2)", " (3)" and so on when renaming is allowed.
/// </summary>
public static class AgentExports
{
    public const int MaxCopies = 99;

    /// <summary>"Demo/trailer.html" with 2 gives "Demo/trailer (2).html".</summary>
    public static string NumberedName(string name, int n)
    {
        var dir = Path.GetDirectoryName(name);
        var file = Path.GetFileNameWithoutExtension(name) + $" ({n})" + Path.GetExtension(name);
        return string.IsNullOrEmpty(dir) ? file : Path.Combine(dir, file);
    }

    /// <summary>
    /// The name an export is written under: the requested one with <paramref name="ext"/> added
    /// when it has none, or the app's own name when none was given. Another extension is refused,
    /// since the format decides the file.
    /// </summary>
    public static string Name(string? requested, string ext, Func<string> fallback)
    {
        var name = requested is { Length: > 0 } && requested.Trim().Length > 0 ? requested.Trim() : fallback();
        var has = Path.GetExtension(name);
        if (has.Length == 0) return name + ext;
        if (!string.Equals(has, ext, StringComparison.OrdinalIgnoreCase))
            throw new AgentRefusal("format", $"path ends in {has}, but this export is a {ext} file: use a {ext} name or none.");
        return name;
    }

    /// <summary>Writes <paramref name="content"/>; returns the path written and whether it was renamed.</summary>
    public static async Task<(string Path, bool Renamed)> WriteTextAsync(
        OutputPathPolicy output, string name, string content, bool rename, string app, CancellationToken ct)
    {
        OutputDecision decision;
        var renamed = false;
        try
        {
            decision = await Task.Run(() => output.WriteAllText(name, content), ct).ConfigureAwait(false);
            for (var n = 2; rename && !decision.Allowed && decision.Refusal == OutputRefusal.AlreadyExists && n <= MaxCopies; n++)
            {
                var next = NumberedName(name, n);
                decision = await Task.Run(() => output.WriteAllText(next, content), ct).ConfigureAwait(false);
                renamed = decision.Allowed;
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            throw new AgentRefusal("write_failed",
                "The file could not be written. On a Mac, check that " + app
                + " may use the Documents folder (System Settings › Privacy & Security › Files and Folders).",
                ex.Message);
        }
        if (!decision.Allowed || decision.Path is null)
        {
            var why = decision.Refusal == OutputRefusal.AlreadyExists && rename
                ? $"That name and its numbered copies up to ({MaxCopies}) are all taken; give another name."
                : decision.Reason ?? "The destination was refused.";
            throw new AgentRefusal("output", why, decision.Path);
        }
        return (decision.Path, renamed);
    }
}
