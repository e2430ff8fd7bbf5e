/*
 * Declares the library store contract with its metadata, decision log, backup and snapshot calls,
 * alongside a media probe and a volume resolver, plus the fixed file and folder names inside a
 * library package.
 */
namespace SelreRa.Core.Library;

public interface ILibraryStore : IDisposable
{
    string PackagePath { get; }

    LibraryInfo Info { get; }

    int SchemaVersion { get; }

    bool IsReadOnly { get; }

    LibraryOpenReport Report { get; }

    string GetMeta(string key);

    void SetMeta(string key, string value);

    long AppendDecision(LibraryDecision decision);

    string BackUpNow();

    void ExportSnapshot(string destination);
}

public interface IMediaProbe
{
    Task<SignatureProbe> ProbeAsync(string path, CancellationToken ct);
}

public interface IVolumeIdentity
{
    VolumeInfo Resolve(string path);
}

/// <summary>The names inside a library package.</summary>
public static class LibraryLayout
{
    /// <summary>
    /// Includes the leading dot, matching what Path.GetExtension returns for a package path.
    /// </summary>
    public const string Extension = ".fplibrary";
    public const string InfoFile = "Info.json";
    public const string DatabaseFile = "library.sqlite";
    public const string SettingsFile = "settings.json";
    public const string LockFile = "project.lock";
    public const string LogsDir = "logs";
    public const string StagedDir = "staged";
    public const string BackupsDir = "backups";
    public const string QuarantineDir = "quarantine";
    public const string DecisionsJournal = "decisions-journal.ndjson";
    /// <summary>
    /// The same word as Extension without its dot.
    /// </summary>
    public const string FormatName = "fplibrary";
    /// <summary>
    /// A package-format constant, separate from the store's SchemaVersion property.
    /// </summary>
    public const int FormatVersion = 1;
}

public enum ReconcileKind { Unchanged, ReplacedInPlace, New, Moved, Reappeared, Missing }

public enum SignOutcome { Ok, NoVisual, Unsupported, DecodeErrors }

public enum SlotKind { Abs, Frac }
