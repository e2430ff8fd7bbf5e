using System.Diagnostics;

namespace SelreRa.Core.Common;

/// <summary>
/// What to run to show a file or folder in its own file manager, with the item
/// highlighted rather than the folder merely opened. The plan is separated out so
/// it can be checked without a display.
/// </summary>
public readonly record struct RevealPlan(string Executable, IReadOnlyList<string> Arguments)
{
    public override string ToString() => Executable + " " + string.Join(" ", Arguments);
}

/// <summary>
/// "Open folder" on a file opens the folder and leaves you to find the file. This
/// puts the file under the pointer instead, in Explorer or Finder. On Linux the file
/// managers have no common "select this item" switch, so there it opens the folder,
/// which is the best that exists.
/// </summary>
public static class RevealInStorage
{
    /// <summary>The command that shows <paramref name="path"/> and highlights it.
    /// Null when there is no target to show.</summary>
    public static RevealPlan? PlanFor(string path, ToolOs os, bool pathIsDirectory)
    {
        // A null, empty or all-blank path gives no plan, so Reveal reports false without starting
        // anything.
        if (string.IsNullOrWhiteSpace(path)) return null;
        string target = path.Trim();

        switch (os)
        {
            case ToolOs.Windows:
                // explorer reports failure through its exit code, which Process.Start
                // never sees; the item itself is what shows whether it worked.
                return pathIsDirectory
                    ? new RevealPlan("explorer.exe", new[] { target })
                    : new RevealPlan("explorer.exe", new[] { "/select," + target });
            case ToolOs.MacOs:
                return pathIsDirectory
                    ? new RevealPlan("open", new[] { target })
                    : new RevealPlan("open", new[] { "-R", target });
            default:
                // Linux: one argument, the directory the item lives in.
                int slash = target.LastIndexOf('/');
                // A bare name with no slash is passed through as is; a file directly under root
                // maps to "/" rather than an empty string.
                string dir = pathIsDirectory ? target
                    : slash > 0 ? target.Substring(0, slash)
                    : slash == 0 ? "/" : target;
                return new RevealPlan("xdg-open", new[] { dir });
        }
    }

    /// <summary>Starts the file manager showing <paramref name="path"/> highlighted.
    /// <paramref name="isDirectory"/> says what <paramref name="path"/> names; when it
    /// is left out, the path itself is checked. Returns whether a file manager could
    /// be started.</summary>
    public static bool Reveal(string? path, bool? isDirectory = null)
    {
        bool dir;
        // Directory.Exists can throw on a malformed path; treating it as a file still lets the
        // plan be built.
        try { dir = isDirectory ?? Directory.Exists(path ?? ""); }
        catch { dir = false; }

        var plan = PlanFor(path ?? "", ExternalToolLocator.CurrentOs, dir);
        if (plan is null) return false;

        try
        {
            // Arguments go through ArgumentList, so a path with spaces or quotes reaches the file
            // manager as one argument without manual quoting.
            var psi = new ProcessStartInfo(plan.Value.Executable) { UseShellExecute = false };
            foreach (var a in plan.Value.Arguments) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            // Success means only that a process started; whether the item was highlighted is not
            // checked.
            return p is not null;
        }
        catch
        {
            return false;
        }
    }
}
