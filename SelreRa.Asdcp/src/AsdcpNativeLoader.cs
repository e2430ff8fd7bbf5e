using System.Runtime.InteropServices;

namespace SelreRa.Asdcp;

/// <summary>
/// Attaches a <c>DllImportResolver</c> for the ASDCP native shim to this assembly.
/// </summary>
public static class AsdcpNativeLoader
{
    private static int _registered;

    /// <summary>
    /// Sink for the one non-fatal diagnostic this layer can emit (a stale
    /// <c>RALDENIX_ASDCP_DIR</c> path).  When unset, <see cref="Console.Error"/> is used; the host
    /// application may set this to route the line into its own log.
    /// </summary>
    public static Action<string>? Log { get; set; }

    /// <summary>
    /// Registers the resolver with this assembly, so the first <c>raldenix_asdcp_*</c>
    /// call triggers an explicit <c>NativeLibrary.Load(raldenix_asdcp)</c> against a candidate
    /// directory instead of relying on the plain <c>.dll</c>/<c>.so</c> filename search alone.
    /// </summary>
    public static void EnsureRegistered()
    {
        // Exchange makes registration run once per process even under concurrent first opens;
        // later callers return at once, possibly before the first finishes.
        if (Interlocked.Exchange(ref _registered, 1) == 1) return;

        var envDir = Environment.GetEnvironmentVariable("RALDENIX_ASDCP_DIR");
        // Only warns here; the bad directory is still yielded by CandidateDirs and then skipped by
        // TryLoadFrom's existence check.
        if (!string.IsNullOrWhiteSpace(envDir) && !Directory.Exists(envDir))
        {
            // A set-but-wrong RALDENIX_ASDCP_DIR is a silent trap: the resolver still probes
            // the standard candidates below, so loading still succeeds -- but via a
            // directory the caller deliberately did not ask for.  Surface that once, at
            // the point where the path would otherwise be trusted.
            Action<string> log = Log ?? Console.Error.WriteLine;
            log("[AsdcpNativeLoader] warn: RALDENIX_ASDCP_DIR is set to '" + envDir +
                "' but that directory does not exist; falling back to the standard probe order.");
        }

        try
        {
            // SetDllImportResolver allows one resolver per assembly, which is why a second
            // registration throws InvalidOperationException.
            NativeLibrary.SetDllImportResolver(
                typeof(AsdcpNativeLoader).Assembly, Resolve);
        }
        catch (InvalidOperationException)
        {
            // A DllImport resolver is already registered for this assembly (e.g. by a test
            // host); keep it rather than failing.
        }
    }

    private static IntPtr Resolve(
        string libraryName, System.Reflection.Assembly assembly,
        DllImportSearchPath? searchPath)
    {
        // Ordinal compare against the bare library name as written in DllImport, with no extension
        // or "lib" prefix.
        if (!string.Equals(libraryName, RaldenixAsdcpNative.Lib, StringComparison.Ordinal))
            return IntPtr.Zero; // not ours -- fall back to the default probing

        foreach (var dir in CandidateDirs())
        {
            var handle = TryLoadFrom(dir, libraryName);
            if (handle != IntPtr.Zero) return handle;
        }
        // Returning zero lets the runtime fall back to its own default search for the name.
        return IntPtr.Zero;
    }

    private static IEnumerable<string> CandidateDirs()
    {
        // Order matters: the env folder wins over the app folder, which wins over the macOS
        // Homebrew folders.
        var envDir = Environment.GetEnvironmentVariable("RALDENIX_ASDCP_DIR");
        if (!string.IsNullOrWhiteSpace(envDir))
            yield return envDir;
        yield return AppContext.BaseDirectory;
        if (OperatingSystem.IsMacOS())
        {
            yield return "/opt/homebrew/lib";
            yield return "/usr/local/lib";
        }
    }

    private static IntPtr TryLoadFrom(string dir, string name)
    {
        if (!Directory.Exists(dir)) return IntPtr.Zero;
        // Builds the platform file name, e.g. "raldenix_asdcp" becomes raldenix_asdcp.dll,
        // libsiena_asdcp.dylib or libsiena_asdcp.so.
        var fileName = OperatingSystem.IsWindows() ? name + ".dll"
                     : OperatingSystem.IsMacOS()   ? "lib" + name + ".dylib"
                                                   : "lib" + name + ".so";
        var path = Path.Combine(dir, fileName);
        // TryLoad is used so a present but unloadable file falls through to the next candidate
        // instead of throwing.
        return File.Exists(path) && NativeLibrary.TryLoad(path, out var handle) ? handle : IntPtr.Zero;
    }
}
