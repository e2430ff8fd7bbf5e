namespace SelreRa.Core.IO;

/// <summary>
/// The verdict of <see cref="OutputPathPolicy.Check"/>.
/// <see cref="Path"/> is the canonical destination when allowed; otherwise
/// <see cref="Reason"/> says, in one plain sentence, why the write was refused.
/// </summary>
public sealed record OutputDecision(
    bool Allowed,
    string? Path,
    OutputRefusal Refusal,
    string? Reason)
{
    /// <summary>
    /// Allowed decisions carry no refusal and no reason; Path is the canonical destination that the
    /// writers use.
    /// </summary>
    public static OutputDecision Ok(string path)
        => new(true, path, OutputRefusal.None, null);

    /// <summary>
    /// Path is optional: it stays null when the input could not be resolved, and the canonical path
    /// otherwise, so the caller can name the place that was refused.
    /// </summary>
    public static OutputDecision No(OutputRefusal r, string reason, string? path = null)
        => new(false, path, r, reason);
}

/// <summary>
/// The single gate for agent-initiated writes to disk.
///
/// A model may name any path, so every path it names is treated as untrusted.
/// This policy decides whether a path may be written at all: never inside a
/// DCP/IMF package, an application bundle, SelreRa's own support folder or
/// a system folder, and (when confined) only under <see cref="SandboxRoot"/>.
///
/// Nothing is ever overwritten unless the caller asks for it: an existing file
/// is kept, and the agent is told which file blocked it so it can choose
/// another name.
/// </summary>
public sealed class OutputPathPolicy
{
    /// <summary>
    /// SelreRa's own support folders; writes into them are refused.
    /// Compared canonically — see <see cref="IsUnder"/>.
    /// </summary>
    private readonly IReadOnlyList<string> _appSupportRoots;

    /// <summary>System folders that may never be written into.</summary>
    private readonly IReadOnlyList<string> _systemRoots;

    /// <summary>Path fragments that mark a location as not yours to write.</summary>
    private static readonly string[] UnixSystemRoots =
    [
        "/System", "/Library", "/bin", "/sbin", "/usr", "/etc", "/private/etc",
        "/private/var/db", "/private/var/root", "/Applications",
        // device nodes
        "/dev",
        // system trees on Linux; /cores and /var/db are macOS-only and
        // harmless as prefixes on Linux
        "/opt", "/cores", "/var/db"
    ];

    /// <summary>
    /// The sandbox every agent export is written into:
    /// ~/Documents/SelreRa DCP/Agent Exports.
    /// </summary>
    public static string DefaultSandboxRoot => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify),
        "SelreRa DCP", "Agent Exports");

    /// <summary>
    /// The sandbox every agent export is confined to (when
    /// <see cref="ConfineToSandbox"/>), canonicalised. Defaults to
    /// <see cref="DefaultSandboxRoot"/>.
    /// </summary>
    public string SandboxRoot { get; }

    /// <summary>
    /// When true, every write outside <see cref="SandboxRoot"/> is refused.
    /// </summary>
    public bool ConfineToSandbox { get; }

    /// <param name="sandboxRoot">Where exports are written; defaults to
    /// <see cref="DefaultSandboxRoot"/>.</param>
    /// <param name="confineToSandbox">Refuse any write outside the sandbox.</param>
    /// <param name="appSupportRoots">SelreRa's own support folders.
    /// Defaults to the real locations. Override for tests.</param>
    /// <param name="systemRoots">System folders to refuse. Defaults to the
    /// platform's own. Override for tests.</param>
    public OutputPathPolicy(string? sandboxRoot = null,
                            bool confineToSandbox = true,
                            IEnumerable<string>? appSupportRoots = null,
                            IEnumerable<string>? systemRoots = null)
    {
        // Canonicalising the sandbox root here means IsUnder compares it with a canonical
        // destination, so a /tmp versus /private/tmp spelling cannot escape confinement.
        SandboxRoot        = Canonical(sandboxRoot ?? DefaultSandboxRoot);
        ConfineToSandbox   = confineToSandbox;
        // Every root is canonicalised once at construction, so each Check compares real locations
        // without resolving the roots again.
        _appSupportRoots   = (appSupportRoots ?? DefaultAppSupportRoots).Select(p => Canonical(p)).ToList();
        _systemRoots       = (systemRoots ?? DefaultSystemRoots()).Select(p => Canonical(p)).ToList();
    }

    /// <summary>The folders that trigger <see cref="OutputRefusal.InsideAppSupport"/>:
    /// SelreRa's own support folder under every name it has used.</summary>
    public static IReadOnlyList<string> DefaultAppSupportRoots
    {
        get
        {
            var roots = new List<string>();
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string support = OperatingSystem.IsMacOS()
                ? Path.Combine(home, "Library", "Application Support")
                : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // All of these names are refused, so a folder left under an earlier name stays
            // protected too.
            foreach (string name in new[] { "DorsaDex", "SelreRaDCP", "SelreRa DCP", "Raldenix" })
                roots.Add(Path.Combine(support, name));
            return roots;
        }
    }

    private static IEnumerable<string> DefaultSystemRoots()
    {
        // The Unix list is returned as is; a prefix that does not exist on this platform never
        // matches a real write.
        if (!OperatingSystem.IsWindows())
            return UnixSystemRoots;
        var roots = new List<string>();
        foreach (Environment.SpecialFolder f in new[]
        {
            Environment.SpecialFolder.Windows,
            Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.System,
        })
        {
            string path = Environment.GetFolderPath(f);
            // GetFolderPath returns an empty string for a folder the platform lacks
            // (ProgramFilesX86 on a 32-bit system, for example); an empty root would otherwise
            // canonicalise to some real folder and block writes there.
            if (path.Length > 0)
                roots.Add(path);
        }
        return roots;
    }

    /// <summary>
    /// Decide whether <paramref name="path"/> may be written.
    /// <paramref name="allowOverwrite"/> permits replacing an existing file.
    /// </summary>
    public OutputDecision Check(string? path, bool allowOverwrite = false)
    {
        if (string.IsNullOrWhiteSpace(path))
            return OutputDecision.No(OutputRefusal.EmptyPath, "No file name was given.");

        string full;
        try
        {
            // Only "~" and "~/" are expanded; "~user/x" is left alone and resolves as a relative
            // path under the sandbox.
            string candidate = path.Trim();
            // ~ and ~/x name the home folder, not a literal "~" folder
            if (candidate == "~" || candidate.StartsWith("~/", StringComparison.Ordinal))
                candidate = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                         candidate.Length > 2 ? candidate[2..] : "");
            // a relative path is relative to the sandbox, never the
            // working directory
            full = Path.IsPathRooted(candidate)
                 ? Path.GetFullPath(candidate)
                 : Path.GetFullPath(Path.Combine(SandboxRoot, candidate));
            // A trailing separator ("reports/") leaves an empty file name; this is caught before
            // canonicalising, which would drop the trailing separator.
            if (Path.GetFileName(full).Length == 0)
                return OutputDecision.No(OutputRefusal.InvalidPath, $"The destination names a folder, not a file: {path}");
            full = Canonical(full);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException
                                     or PathTooLongException or IOException)
        {
            // Malformed input (bad characters, a path too long) becomes a refusal rather than an
            // exception, so the agent always gets a sentence back.
            return OutputDecision.No(OutputRefusal.InvalidPath, $"The destination is not a usable path: {path}");
        }

        if (Directory.Exists(full))
            return OutputDecision.No(OutputRefusal.IsDirectory,
                "The destination is a folder; a file is never written in place of a folder.", full);

        // A full path that has no parent is a volume root; that case is sent on to IsRootFolder
        // below.
        string dir = Path.GetDirectoryName(full) ?? full;

        // This runs before the sandbox test, so a package inside the sandbox is still refused,
        // with the package named in the reason.
        string? package = PackageWriteGuard.EnclosingPackage(dir);
        if (package is not null)
            return OutputDecision.No(OutputRefusal.InsidePackage,
                $"The destination is inside the DCP package {Path.GetFileName(package)}. "
                + "SelreRa never writes into a package.", full);

        // .app bundles are signed as a whole; a file added inside breaks the
        // signature
        if (InsideAppBundle(full))
            return OutputDecision.No(OutputRefusal.InsideAppBundle,
                "The destination is inside an application bundle (.app).", full);

        // SelreRa's own support folder, under any of its names, is never
        // written by an agent
        if (_appSupportRoots.Any(r => IsUnder(full, r)))
            return OutputDecision.No(OutputRefusal.InsideAppSupport,
                "The destination is inside SelreRa DCP's own support folder.", full);

        // IsRootFolder refuses a file placed directly in a volume root such as "/" or "C:\", even
        // when that root is missing from the list.
        if (_systemRoots.Any(r => IsUnder(full, r)) || IsRootFolder(dir))
            return OutputDecision.No(OutputRefusal.SystemFolder,
                "The destination is in a system folder.", full);

        // This runs after the specific checks, so a refused path gets the most precise reason
        // available rather than a generic "outside sandbox".
        if (ConfineToSandbox && !IsUnder(full, SandboxRoot))
            return OutputDecision.No(OutputRefusal.OutsideSandbox,
                $"Agent exports are written only under {SandboxRoot}.", full);

        // never replace an existing file — an agent that picked the wrong name
        // must learn so, not destroy the file. Link-aware: File.Exists follows
        // a symlink, so a dangling link at the destination would report
        // "no such file" — ask the link itself too.
        if (!allowOverwrite && (File.Exists(full) || IsLink(full)))
            return OutputDecision.No(OutputRefusal.AlreadyExists,
                $"A file named {Path.GetFileName(full)} already exists there; it is not replaced.", full);

        // The caller writes to this canonical path, never to the string the agent supplied.
        return OutputDecision.Ok(full);
    }

    /// <summary>
    /// Write text only where <see cref="Check"/> allows it; return the decision
    /// either way so the caller can surface the reason. <paramref name="allowOverwrite"/>
    /// replaces an existing file.
    /// </summary>
    public OutputDecision WriteAllText(string? path, string text, bool allowOverwrite = false)
    {
        OutputDecision d = Check(path, allowOverwrite);
        if (!d.Allowed)
            return d;

        string destination = d.Path!;
        // Creating the parent folder can create the folder a package will later live in, so the
        // re-check follows it, not precedes it.
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // re-check at commit time: a package may have been created under the
        // path between the check and the write
        OutputDecision settled = Check(destination, allowOverwrite);
        // The re-check also catches a symlink planted between the two checks, because Check
        // canonicalises again.
        if (!settled.Allowed)
            return settled;

        // the data lands in a hidden sibling first: a create that fails midway
        // leaves that sibling, never a zero-byte or truncated file at
        // `destination` wearing the name of a good report
        if (allowOverwrite)
        {
            // An overwrite commits through a rename that replaces the file, so a reader sees the
            // old file or the new one, never a half-written one.
            SafeOutput.WriteAllText(destination, text);
            return d;
        }
        // The temp sibling sits in the same folder, so the rename stays on one volume and does not
        // fall back to a copy.
        string temp = SafeOutput.TempSiblingFor(destination);
        try
        {
            File.WriteAllText(temp, text);
            // File.Move(overwrite:false) is the runtime's no-replace rename:
            // it fails when `destination` exists at commit time, so a file
            // that appeared since the check is never overwritten silently
            File.Move(temp, destination, overwrite: false);
        }
        catch (IOException) when (File.Exists(destination))
        {
            // another actor created the file between check and rename
            SafeOutput.Discard(temp);
            // The exception filter only runs when the destination now exists; any other
            // IOException falls through to the rethrowing catch below.
            return OutputDecision.No(OutputRefusal.AlreadyExists,
                $"A file named {Path.GetFileName(destination)} appeared while writing; it was not replaced.",
                destination);
        }
        catch
        {
            // The temp file is removed before rethrowing, so a failed write leaves no staged
            // sibling behind.
            SafeOutput.Discard(temp);
            throw;
        }
        return d;
    }

    /// <summary>
    /// Byte-level counterpart of <see cref="WriteAllText"/>: the same checks and
    /// <c>allowOverwrite</c> semantics, with the bytes staged the same hidden way
    /// — only a complete file ever takes the real name.
    /// </summary>
    public OutputDecision WriteAllBytes(string? path, byte[] bytes, bool allowOverwrite = false)
    {
        OutputDecision d = Check(path, allowOverwrite);
        if (!d.Allowed)
            return d;

        string destination = d.Path!;
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // re-check at commit time: a package may have been created under the
        // path between the check and the write
        OutputDecision settled = Check(destination, allowOverwrite);
        if (!settled.Allowed)
            return settled;

        string temp = SafeOutput.TempSiblingFor(destination);
        try
        {
            File.WriteAllBytes(temp, bytes);
            // Unlike WriteAllText, the overwrite branch reuses the same temp file, so one staging
            // path serves both modes.
            if (allowOverwrite)
                SafeOutput.Commit(temp, destination);
            else
                // no-replace rename: fails if `destination` appeared since the
                // check, so a file that exists at commit time is never
                // replaced silently
                File.Move(temp, destination, overwrite: false);
        }
        // destination appeared between check and rename
        catch (IOException) when (!allowOverwrite && File.Exists(destination))
        {
            SafeOutput.Discard(temp);
            return OutputDecision.No(OutputRefusal.AlreadyExists,
                $"A file named {Path.GetFileName(destination)} appeared while writing; it was not replaced.",
                destination);
        }
        catch
        {
            SafeOutput.Discard(temp);
            throw;
        }
        return d;
    }

    /// <summary>
    /// Replace anything that is not safe to hand to the filesystem in a single
    /// path component. Agent-supplied titles can contain '/' or NULs that would
    /// otherwise escape the folder the caller chose.
    /// </summary>
    public static string SafeFileName(string name)
    {
        // '/', '\\' and ':' are added on every platform because GetInvalidFileNameChars differs by
        // OS; a name cleaned here stays one component everywhere.
        var invalid = new HashSet<char>(Path.GetInvalidFileNameChars()) { '/', '\\', ':' };
        // For example, "a/b:c\0" becomes "a_b_c_".
        string cleaned = new string(name.Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim();
        // a leading dot writes a hidden file on Unix, which an agent has no reason to want
        cleaned = cleaned.TrimStart('.');
        // A name that cleans to nothing becomes "export". The 180-character cap leaves room for a
        // folder and an extension under common path limits; cutting by index can split a surrogate
        // pair.
        return cleaned.Length == 0 ? "export" : (cleaned.Length <= 180 ? cleaned : cleaned[..180]);
    }

    /// <summary>
    /// Whether any component of the path passes through an application bundle.
    /// </summary>
    private static bool InsideAppBundle(string full)
    {
        // The test is per component, so "My.app.txt" does not match but "/Tools/X.app/Contents"
        // does. The length test excludes a component named just ".app".
        foreach (string part in full.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            if (part.EndsWith(".app", StringComparison.OrdinalIgnoreCase) && part.Length > 4)
                return true;
        return false;
    }

    /// <summary>
    /// Only the volume root itself, not every top-level folder.
    /// </summary>
    private static bool IsRootFolder(string dir)
        => Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar)) is null
           || dir == Path.GetPathRoot(dir);

    /// <summary>
    /// Ordinal on Linux, case-insensitive elsewhere.
    /// </summary>
    private static StringComparison PathCmp
        => OperatingSystem.IsLinux()
            ? StringComparison.Ordinal
            : StringComparison.OrdinalIgnoreCase;

    /// <summary>True when <paramref name="path"/> is <paramref name="root"/>
    /// or a path beneath it (component-boundary safe: /rootx is not /root).
    /// Both sides canonicalised by the caller (see <see cref="Canonical"/>).</summary>
    public static bool IsUnder(string path, string root)
    {
        // Trimming the root's trailing separator makes "/" become "", so every rooted path counts
        // as under it.
        string r = root.TrimEnd(Path.DirectorySeparatorChar);
        return string.Equals(path.TrimEnd(Path.DirectorySeparatorChar), r, PathCmp)
               || path.StartsWith(r + Path.DirectorySeparatorChar, PathCmp);
    }

    /// <summary>True when the path itself is a symlink, dangling or not.</summary>
    private static bool IsLink(string p)
    {
        // LinkTarget is non-null for a link even when its target is missing; an unreadable entry
        // counts as not a link here.
        try { return new FileInfo(p).LinkTarget is not null; }
        catch { return false; }
    }

    /// <summary>The canonical spelling of <paramref name="path"/>: its full
    /// path with every symlink it passes through resolved.
    ///
    /// macOS spells the same place in two ways — /tmp and
    /// /private/tmp, /var and /private/var — so a raw-path gate is fooled by
    /// the spelling. Canonicalising first makes <see cref="IsUnder"/> compare
    /// real locations.
    ///
    /// Every existing component's symlink is resolved one at a time down the
    /// chain (a relative target resolves against the directory holding the
    /// link), continuing through the target with the remainder of the path.</summary>
    public static string Canonical(string path) => Canonical(path, 0);

    private static string Canonical(string path, int hops)
    {
        // GetFullPath collapses ".." first, so a path cannot climb out after a symlink has been
        // resolved.
        string full = Path.GetFullPath(path);
        string root = Path.GetPathRoot(full) ?? "/";
        string[] parts = full[root.Length..].Split(Path.DirectorySeparatorChar,
                                                   StringSplitOptions.RemoveEmptyEntries);
        string resolved = root;
        for (int i = 0; i < parts.Length; i++)
        {
            string cur = Path.Combine(resolved, parts[i]);
            // DirectoryInfo is used for folders so that a directory symlink reports its target;
            // FileInfo covers files and missing entries.
            FileSystemInfo info = Directory.Exists(cur) ? new DirectoryInfo(cur)
                                : new FileInfo(cur);
            string? target = null;
            try
            {
                // every component, not only the last: a destination under a
                // symlinked directory is redirected by path resolution all
                // the same
                target = (info.Exists || info.LinkTarget is not null)
                    ? info.LinkTarget : null;
            }
            catch
            {
                // an unreadable link is taken as the path it names
            }
            // Hops are counted across the whole recursion. After 40 hops, resolution stops
            // expanding links and keeps the literal path, so a link cycle cannot recurse forever.
            if (target is not null && ++hops < 40)
            {
                // A relative link target is resolved against the folder that holds the link, not
                // the working directory.
                string resolvedTarget = Path.GetFullPath(
                    Path.IsPathRooted(target) ? target : Path.Combine(resolved, target));
                string rest2 = string.Join(Path.DirectorySeparatorChar, parts.Skip(i + 1));
                // The rest of the path is appended to the target and canonicalised again, so a
                // link inside the target is also resolved.
                return Canonical(rest2.Length == 0 ? resolvedTarget
                                                    : Path.Combine(resolvedTarget, rest2),
                                 hops);
            }
            // A component that does not exist is kept as spelled, so a destination not yet created
            // still canonicalises.
            resolved = cur;
        }
        return resolved;
    }
}
