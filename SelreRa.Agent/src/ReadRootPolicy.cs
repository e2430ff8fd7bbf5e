using System.Linq;
using SelreRa.Core.IO;

namespace SelreRa.Agent;

/// <summary>
/// The agent surface's file policy: folders are checked against a fixed read root (default: the
/// user's home folder — Agent Control reads whatever the user can already read — and, on macOS,
/// removable volumes and network shares; a product may pass its own roots), with both sides put
/// through <see cref="OutputPathPolicy.Canonical"/> so symlinks (e.g. /tmp) cannot sneak past.
/// Additionally: nothing inside an <c>.app</c> bundle, and always the product's own Application
/// Support folder is off-limits. The message wording is parameterised so each product's tools
/// read the way they always did.
/// </summary>
public sealed class ReadRootPolicy
{
    /// <summary>
    /// Stored in canonical form, so prefix tests compare like with like even when a configured root
    /// is a symlink.
    /// </summary>
    readonly IReadOnlyList<string> _roots;
    readonly IReadOnlyList<string> _excluded;
    readonly string _app, _folderWord, _notFound;

    public ReadRootPolicy(
        IEnumerable<string>? roots = null, IEnumerable<string>? excluded = null,
        string app = "SelreRa DCP", string folderWord = "package folder",
        string notFoundText = "DCP folder not found: ")
    {
        _app = app;
        _folderWord = folderWord;
        _notFound = notFoundText;
        // Passing an empty list leaves no roots, so every folder and file is refused; only null
        // falls back to the defaults.
        _roots = (roots ?? DefaultRoots()).Select(OutputPathPolicy.Canonical).ToList();
        _excluded = (excluded ?? OutputPathPolicy.DefaultAppSupportRoots).Select(OutputPathPolicy.Canonical).ToList();
    }

    public IReadOnlyList<string> Roots => _roots;

    public static IEnumerable<string> DefaultRoots()
    {
        yield return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsMacOS()) yield return "/Volumes"; // removable media + mounted network shares
    }

    public bool IsExcluded(string canonical) => _excluded.Any(r => OutputPathPolicy.IsUnder(canonical, r));

    /// <summary>
    /// Expands a leading <c>~</c> (a bare tilde or <c>~/...</c>) to the user's home folder — a shell
    /// shortcut the host process does not apply itself — so the model gets the same answer for
    /// <c>~/DCP/x</c> as for the full home path.
    /// Null input is returned as null; other input without a leading tilde is returned unchanged.
    /// </summary>
    public static string? ExpandHome(string? path)
    {
        if (path is null) return null;
        var p = path.Trim();
        // Returns the original untrimmed string, so surrounding whitespace survives for later
        // checks that trim again.
        if (p != "~" && !p.StartsWith("~/", StringComparison.Ordinal)) return path;
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Slicing from index 2 drops the "~/" prefix: "~/DCP/x" becomes the home folder combined
        // with "DCP/x".
        return p == "~" ? home : Path.Combine(home, p[2..]);
    }

    public (string? path, string? error) CheckFolder(string? path)
    {
        path = ExpandHome(path);
        if (string.IsNullOrWhiteSpace(path)) return (null, "No folder was given.");
        string full;
        // Any exception from canonicalising is reported as an unusable path rather than escaping
        // to the caller.
        try { full = OutputPathPolicy.Canonical(path.Trim()); }
        catch { return (null, $"The path is not usable: {path}"); }

        // Relative paths would canonicalise against the agent host's working directory — a
        // place the model cannot know — yielding a confusing "not found". The contract is
        // absolute paths only.
        if (!Path.IsPathRooted(path.Trim()))
            return (null, $"Give the {_folderWord} as an absolute path.");

        // Requiring more than four characters means a segment named just ".app" is not treated as
        // a bundle.
        if (full.Split(Path.DirectorySeparatorChar).Any(p => p.Length > 4 && p.EndsWith(".app", StringComparison.OrdinalIgnoreCase)))
            return (null, "Folders inside an application bundle are not readable through Agent Control.");
        // Exclusion is checked before the root test because the support folder sits inside the
        // home root and would otherwise pass.
        if (_excluded.Any(r => OutputPathPolicy.IsUnder(full, r)))
            return (null, $"{_app}'s own support folder is not readable through Agent Control.");
        // The error lists the canonical roots, so the model sees resolved paths rather than the
        // ones the caller passed.
        if (!_roots.Any(r => OutputPathPolicy.IsUnder(full, r)))
            return (null, "That folder is outside the folders Agent Control may read (" + string.Join(", ", _roots) + ").");
        // Existence is tested last, so a path outside policy is refused without revealing whether
        // it exists.
        if (!Directory.Exists(full))
            return (null, _notFound + path);
        return (full, null);
    }

    /// <summary>
    /// Validates an input FILE path (not a folder) against the agent read policy: absolute,
    /// inside a policy root, off an <c>.app</c> bundle, not under the support folder, exists.
    /// </summary>
    public (string? path, string? error) CheckFile(string? path)
    {
        path = ExpandHome(path);
        if (string.IsNullOrWhiteSpace(path)) return (null, "No file was given.");
        // Unlike the folder check, rootedness is tested before canonicalising, so a relative path
        // never reaches the canonical form.
        if (!Path.IsPathRooted(path.Trim()))
            return (null, "Give the file as an absolute path.");
        string full;
        try { full = OutputPathPolicy.Canonical(path.Trim()); }
        catch { return (null, $"The path is not usable: {path}"); }
        if (full.Split(Path.DirectorySeparatorChar).Any(p => p.Length > 4 && p.EndsWith(".app", StringComparison.OrdinalIgnoreCase)))
            return (null, "Files inside an application bundle are not readable through Agent Control.");
        if (_excluded.Any(r => OutputPathPolicy.IsUnder(full, r)))
            return (null, $"{_app}'s own support folder is not readable through Agent Control.");
        if (!_roots.Any(r => OutputPathPolicy.IsUnder(full, r)))
            return (null, "That file is outside the folders Agent Control may read (" + string.Join(", ", _roots) + ").");
        if (!File.Exists(full))
            return (null, $"File not found: {path}");
        return (full, null);
    }
}
