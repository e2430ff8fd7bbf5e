namespace SelreRa.Core.DCP;

/// <summary>
/// Turns encrypted subtitle assets into the plaintext they wrap, for the candidate validation
/// to inspect. The plaintext lives in a private scratch directory that the returned session
/// deletes when disposed.
/// </summary>
public static class EncryptedSubtitleUnwrap
{
    /// <summary>A prefix of our own, so a leftover from a crash is recognisable and sweepable.</summary>
    public const string FolderPrefix = "SelreRaDCP-tt-";

    /// <summary>
    /// The decryptor, injected rather than called directly. It is given an asset path and a
    /// scratch directory, and returns the outcome together with, on failure, the reason.
    /// </summary>
    public static Func<string, string, (SubtitleUnwrapOutcome outcome, string plaintextXml)>? Unwrapper { get; set; }

    public static Session Prepare(string folderPath, IEnumerable<string> ovFolders,
                                  Action<string>? log = null)
    {
        var unwrap = Unwrapper;
        // With no decryptor or no keys, nothing is extracted and no temporary folder is created.
        // The session returned has no root, so disposing it does nothing.
        if (unwrap is null || KdmKeyStore.Count == 0) return new Session(null);

        var mxfs = new List<string>();
        // The main folder comes first and repeated OV paths are dropped. A folder that cannot be
        // listed is logged and skipped, and the rest still run.
        foreach (var folder in new[] { folderPath }.Concat(ovFolders ?? Enumerable.Empty<string>()).Distinct(StringComparer.Ordinal))
        {
            try
            {
                if (Directory.Exists(folder))
                    mxfs.AddRange(Directory.EnumerateFiles(folder, "*.mxf", SearchOption.AllDirectories)
                                           .Concat(Directory.EnumerateFiles(folder, "*.MXF", SearchOption.AllDirectories))
                                           .Distinct(StringComparer.Ordinal));
            }
            catch (Exception ex) { log?.Invoke("[kdm] could not list " + folder + ": " + ex.Message); }
        }
        if (mxfs.Count == 0) return new Session(null);

        // The sweep only runs when there is something to extract, and before the new root is made,
        // so it never touches this run's folder.
        SweepStale();
        var root = Path.Combine(Path.GetTempPath(), FolderPrefix + Guid.NewGuid().ToString("N"));
        var session = new Session(root);
        try
        {
            CreatePrivateDirectory(root);
            int n = 0;
            foreach (var mxf in mxfs)
            {
                // Each input gets a numbered subfolder, so two files with the same leaf name never
                // share a scratch directory.
                var dir = Path.Combine(root, (n++).ToString(System.Globalization.CultureInfo.InvariantCulture));
                CreatePrivateDirectory(dir);
                (SubtitleUnwrapOutcome outcome, string plaintextXml) r;
                // A decryptor that throws is recorded as a failure for that file only, and the
                // loop goes on to the next one.
                try { r = unwrap(mxf, dir); }
                catch (Exception ex) { r = (SubtitleUnwrapOutcome.Failed, ex.Message); }

                // Keyed by full path: candidates live across several folders, and a leaf name
                // is not unique among them.
                var key = Path.GetFullPath(mxf);
                switch (r.outcome)
                {
                    case SubtitleUnwrapOutcome.Decrypted:
                        session.Decrypted[key] = dir;
                        log?.Invoke("[kdm] decrypted " + Path.GetFileName(mxf) + " for validation");
                        break;
                    case SubtitleUnwrapOutcome.Failed:
                        // For a failure the second element carries the reason, not XML. A null
                        // reason becomes "unknown error".
                        session.Failed[key] = r.plaintextXml ?? "unknown error";
                        log?.Invoke("[kdm] could not decrypt " + Path.GetFileName(mxf) + " for validation: "
                                    + (r.plaintextXml ?? "unknown error"));
                        TryDelete(dir);
                        break;
                    default:
                        // Not ciphertext: nothing to unwrap, and nothing we learned - say nothing.
                        TryDelete(dir);
                        break;
                }
            }
        }
        catch (Exception ex) { log?.Invoke("[kdm] encrypted subtitles not prepared for validation: " + ex.Message); }

        // The session is only handed back with its root when something was decrypted. The caller
        // then owns it and must dispose it.
        if (session.Decrypted.Count > 0) return session;

        // Nothing was decrypted: the scratch directory is removed, but the failures are still
        // carried so they can be reported.
        session.Dispose();
        var carried = new Session(null);
        // Failures are copied into a session with no root, so they can still be reported after the
        // scratch directory has been deleted.
        foreach (var kv in session.Failed) carried.Failed[kv.Key] = kv.Value;
        return carried;
    }

    /// <summary>
    /// A private directory - 0700 on the platforms that have Unix modes, a per-user profile on
    /// Windows (<c>Path.GetTempPath()</c> is <c>%TEMP%</c>). Used for decrypted subtitle bodies,
    /// which must never sit in a directory other users can read or write.
    ///
    /// Not a defence against an attacker who is already running as this user - no amount of Unix
    /// permissions is - and not claimed to be one.
    /// </summary>
    public static void CreatePrivateDirectory(string path)
    {
        // Passing the mode at creation means the directory never exists, even briefly, with wider
        // permissions.
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(path);
        else Directory.CreateDirectory(path, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
    }

    /// <summary>
    /// Writes a private (0600 on Unix) file EXCLUSIVELY - an existing path is an error, never
    /// followed. The exclusivity is the part that matters: a path we did not create is never
    /// trusted, which is where a world-writable temporary directory would bite.
    /// </summary>
    public static void WritePrivateFile(string path, byte[] data)
    {
        var opts = new FileStreamOptions
        {
            Mode = FileMode.CreateNew, // throws if the path already exists: never follows or clobbers a file we did not create
            Access = FileAccess.Write,
        };
        if (!OperatingSystem.IsWindows())
            opts.UnixCreateMode = UnixFileMode.UserWrite | UnixFileMode.UserRead;
        using var fs = new FileStream(path, opts);
        fs.Write(data, 0, data.Length);
    }

    /// <summary>
    /// Removes leftovers from PREVIOUS runs only.
    ///
    /// Age-gated rather than unconditional, so a concurrent validation's extraction directory is
    /// not deleted out from under it: only directories created more than an hour ago go.
    /// </summary>
    private static void SweepStale()
    {
        try
        {
            foreach (var d in Directory.EnumerateDirectories(Path.GetTempPath(), FolderPrefix + "*"))
            {
                // Deletion is based on creation time, so a folder from a run still going that
                // started over an hour ago would also be removed.
                if (Directory.GetCreationTimeUtc(d) < DateTime.UtcNow.AddHours(-1)) TryDelete(d);
            }
        }
        catch { }
    }
    private static void TryDelete(string dir) { try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { } }

    /// <summary>Owns a run's decrypted plaintext, and deletes it when disposed - a subtitle body in
    /// the clear must not outlive the check that needed it.</summary>
    public sealed class Session : IDisposable
    {
        /// <summary>The directory wholly owned by this session - private mode on Unix, and
        /// removed on dispose. Its children are the subfolders registered in
        /// <see cref="Decrypted"/>. Null when nothing was extracted, the one case
        /// <see cref="Dispose"/> must therefore no-op in.</summary>
        public string? Root { get; }

        /// <summary>Encrypted input path (full path) -> the scratch directory holding its
        /// decrypted body.</summary>
        public Dictionary<string, string> Decrypted { get; } = new(StringComparer.Ordinal);
        /// <summary>Encrypted input path (full path) -> why it could not be decrypted.</summary>
        public Dictionary<string, string> Failed { get; } = new(StringComparer.Ordinal);

        internal Session(string? root) { Root = root; }

        public void Dispose()
        {
            if (Root is null) return;
            // Delete errors are swallowed so that disposing never throws; a folder that cannot be
            // deleted is left for the next age-gated sweep.
            try { if (Directory.Exists(Root)) Directory.Delete(Root, true); } catch { }
        }
    }
}
