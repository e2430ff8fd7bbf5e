using SelreRa.Avalonia.Common.Telemetry;
using SelreRa.Core.Common;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace SelreRa.Avalonia.Common;

/// <summary>
/// Today's session log: a plain-text record of what the app was doing and why,
/// with verbatim detail folded under its lines. One file per day in the shared
/// logs folder, kept 14 days.
/// </summary>
public static class SessionLog
{
    private static readonly object Gate = new();
    private static bool _crashHooked;
    private static string _filePrefix = "selrera", _product = "SelreRa";
    private static Func<string> _versionLine = () => "";
    private static string _path;
    private static bool _opened;      // this session's header is in
    /// <summary>
    /// Seeded from the file's length when the session opens, then advanced by each append's UTF-8
    /// byte count.
    /// </summary>
    private static long _bytes;       // what the file holds, tracked from the appends

    /// <summary>
    /// The size ceiling (100 MB): past it Block contents stop; everything else
    /// stops at twice that.
    /// </summary>
    public const long CapBytes = 100L << 20;
    private static bool _capNoted;

    /// <summary>
    /// Sets the file prefix, product name and version line for the log, and hooks
    /// unhandled exceptions into it once.
    /// </summary>
    public static void Configure(string filePrefix, string product, Func<string> versionLine)
    {
        // Changing the prefix resets the path and header, so the next write opens the new file and
        // writes a fresh header.
        lock (Gate) { _filePrefix = filePrefix; _product = product; _versionLine = versionLine; _path = null; _opened = false; }
        try { _verbose = UserPrefs.Get("log.verbose", false); } catch { }
        if (_crashHooked)
        {
            return;
        }
        // Handlers are attached once per process, however often Configure is called.
        _crashHooked = true;
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Write("[crash] unhandled exception"
            + (e.IsTerminating ? " (the app is closing)" : "") + ": " + e.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, e) => Write("[error] unobserved task exception: " + e.Exception);
    }

    /// <summary>
    /// Whether verbose logging is on. Its setting survives a restart.
    /// </summary>
    public static bool Verbose
    {
        get => _verbose;
        set
        {
            if (_verbose == value)
            {
                return;
            }
            _verbose = value;
            try { UserPrefs.Set("log.verbose", value); } catch { }
            VerboseChanged?.Invoke();
        }
    }
    private static volatile bool _verbose;

    /// <summary>The Verbose setting was changed.</summary>
    public static event Action VerboseChanged;

    /// <summary>Path of the file this session is writing.</summary>
    public static string Path
    {
        get { lock (Gate) { return _path ??= Resolve(); } }
    }

    /// <summary>
    /// Daily file named from the local date, e.g. "selrera-2024-01-05.log". The path is fixed at
    /// first use, so a session running past midnight keeps writing yesterday's file.
    /// </summary>
    private static string Resolve()
    {
        string dir = AppDataPaths.Logs;
        try { Directory.CreateDirectory(dir); } catch { }
        return System.IO.Path.Combine(dir, _filePrefix + "-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
    }

    /// <summary>One timestamped line.</summary>
    public static void Write(string line)
    {
        try
        {
            lock (Gate)
            {
                EnsureOpenedLocked();
                // Write and Boundary lines count as major: they continue past the cap until the
                // hard cap.
                if (!RoomLocked(minor: false)) { return; }
                Append($"{DateTime.Now:HH:mm:ss.fff}  {line}\n");
            }
        }
        catch { }
    }

    /// <summary>A timestamped line with verbatim detail folded under it.</summary>
    public static void Block(string title, IEnumerable<string> lines)
    {
        try
        {
            var sb = new StringBuilder();
            sb.Append(DateTime.Now.ToString("HH:mm:ss.fff")).Append("  ").Append(title).Append('\n');
            foreach (string l in lines)
            {
                sb.Append("              ").Append(l).Append('\n');
            }
            lock (Gate)
            {
                EnsureOpenedLocked();
                if (!RoomLocked(minor: true)) { return; }
                Append(sb.ToString());
            }
        }
        catch { }
    }

    /// <summary>
    /// Room left in today's file? Past 100 MB the bulk lines (`Block` contents)
    /// stop; past 200 MB everything new does.
    /// </summary>
    private static bool RoomLocked(bool minor)
    {
        // 100 MB << 1 gives a 200 MB hard cap. The cap notice is appended once, even past the hard
        // cap.
        const long hardCap = CapBytes * 2;
        if (_bytes < CapBytes)
        {
            return true;
        }
        if (!_capNoted)
        {
            _capNoted = true;
            Append($"{DateTime.Now:HH:mm:ss.fff}  [log] today's log passed {CapBytes >> 20} MB: frame tables and Verbose lines stop; everything stops at {hardCap >> 20} MB\n");
        }
        // Minor content stops at the cap; major lines stop at twice the cap.
        return !minor && _bytes < hardCap;
    }

    private static void Append(string text)
    {
        File.AppendAllText(_path, text);
        _bytes += Encoding.UTF8.GetByteCount(text);
    }

    /// <summary>
    /// A session boundary: a startup, a switch of analyses, a project being opened.
    /// Written between rules so a log reader sees where a run began.
    /// </summary>
    public static void Boundary(string title, params string[] detail)
    {
        try
        {
            var sb = new StringBuilder();
            sb.Append('\n').Append(new string('=', 78)).Append('\n');
            sb.Append(title).Append('\n');
            foreach (string d in detail)
            {
                if (!string.IsNullOrWhiteSpace(d)) { sb.Append("    ").Append(d).Append('\n'); }
            }
            sb.Append(new string('=', 78)).Append('\n');
            lock (Gate)
            {
                EnsureOpenedLocked();
                if (!RoomLocked(minor: false)) { return; }
                Append(sb.ToString());
            }
        }
        catch { }
    }

    /// <summary>
    /// First write of the session: resolves today's file and writes this session's
    /// header (product, version line, system identity and state).
    /// </summary>
    private static void EnsureOpenedLocked()
    {
        _path ??= Resolve();
        if (_opened) { return; }
        // Set before the header is written, so a failing header is not retried on every line.
        _opened = true;
        try { _bytes = File.Exists(_path) ? new FileInfo(_path).Length : 0; } catch { }
        try
        {
            var h = new StringBuilder();
            h.Append('\n').Append(new string('#', 78)).Append('\n');
            h.Append("# ").Append(_product.ToUpperInvariant()).Append(" -- session started ")
                .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz")).Append('\n');
            h.Append("# ").Append(_versionLine().Replace('\n', ' ')).Append('\n');
            foreach (string d in SystemProbe.Identity())
            {
                h.Append("# ").Append(d).Append('\n');
            }
            h.Append("# state: ").Append(SystemProbe.State()).Append('\n');
            h.Append(new string('#', 78)).Append('\n');
            Append(h.ToString());
        }
        catch { }
        // Old logs are pruned once per session, at the first write.
        Prune();
    }

    /// <summary>Keeps 14 days of logs in the folder.</summary>
    private static void Prune()
    {
        try
        {
            string dir = System.IO.Path.GetDirectoryName(_path);
            if (dir is null || !Directory.Exists(dir)) { return; }
            var cutoff = DateTime.Now.AddDays(-14);
            foreach (string f in Directory.GetFiles(dir, "*.log"))
            {
                try
                {
                    // Age goes by last write time; any .log in the shared folder older than 14
                    // days is deleted, whichever app wrote it.
                    if (File.GetLastWriteTime(f) < cutoff) { File.Delete(f); }
                }
                catch { }
            }
        }
        catch { }
    }
}
