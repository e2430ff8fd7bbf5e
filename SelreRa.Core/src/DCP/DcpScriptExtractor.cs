using System.Reflection;
using SelreRa.Core.Common;

namespace SelreRa.Core.DCP;

/// <summary>
/// Writes the checker script (dcp_checks.py) and its XML schemas, embedded in the app, out to the
/// app's data folder, where the checker's Python can run them.
/// </summary>
public sealed class DcpScriptExtractor
{
    private readonly Assembly _assembly;
    private readonly string _root;

    public DcpScriptExtractor(Assembly resourceAssembly, string? root = null)
    {
        _assembly = resourceAssembly;
        _root = root ?? Path.Combine(AppDataFolders.DcpRoot, "checker");
    }

    /// <summary>Where the script is, once extracted; empty when the app carries none.</summary>
    public string ScriptPath { get; private set; } = "";

    public string XsdDir => Path.Combine(_root, "xsd");

    public async Task EnsureExtractedAsync(CancellationToken ct = default)
    {
        var names = _assembly.GetManifestResourceNames();
        var script = names.FirstOrDefault(n => n.EndsWith("dcp_checks.py", StringComparison.Ordinal));
        if (script is null) { ScriptPath = ""; return; }
        Directory.CreateDirectory(XsdDir);
        var path = Path.Combine(_root, "dcp_checks.py");
        await Extract(script, path, ct).ConfigureAwait(false);
        foreach (var xsd in names.Where(n => n.EndsWith(".xsd", StringComparison.OrdinalIgnoreCase)))
        {
            var parts = xsd.Split('.');
            await Extract(xsd, Path.Combine(XsdDir, parts[^2] + ".xsd"), ct).ConfigureAwait(false);
        }
        ScriptPath = path;
    }

    private async Task Extract(string resource, string path, CancellationToken ct)
    {
        await using var s = _assembly.GetManifestResourceStream(resource)!;
        using var buffer = new MemoryStream();
        await s.CopyToAsync(buffer, ct).ConfigureAwait(false);
        var bytes = buffer.ToArray();
        if (File.Exists(path) && (await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false)).AsSpan().SequenceEqual(bytes)) return;
        var tmp = path + ".tmp";
        await File.WriteAllBytesAsync(tmp, bytes, ct).ConfigureAwait(false);
        File.Move(tmp, path, true);
    }
}
