/*
 * Reads the media paths named by an editing project or exported timeline and matches them against
 * a pool of candidate files, reporting how many paths are referenced, which pool files they
 * resolve to, how many are missing and how many are ambiguous. Read dispatches on the lowercased
 * extension. Premiere projects go through PremiereProjectReader and DecutReferenceJoin, with a
 * catalog built from each pool file's size and write time. FCPXML, OTIO, AAF and xmeml files are
 * parsed here into path lists, and Match resolves each path first exactly, then by file name.
 */
namespace SelreRa.Core.Decut;

using System.Text.Json;
using System.Xml.Linq;
using SelreRa.Core.Decut.Nle;

/// <summary>The outcome of reading a project: how many files it names, which pool files they
/// resolve to, how many are not in the pool and how many match several pool files.</summary>
public sealed record ConformProjectInfo(
    string ProjectPath, string Kind, int Referenced,
    IReadOnlySet<string> InPool, int NotInPool, int Ambiguous);

/// <summary>Reads a project file's references and joins them against the pool, the everyday
/// narrowing — keep only the footage named by the timeline you are conforming.</summary>
public static class DecutConformProject
{
    public static readonly string[] Extensions = [".prproj", ".xml", ".xmeml", ".fcpxml", ".fcpxmld", ".otio", ".aaf"];

    public static ConformProjectInfo Read(string projectPath, IEnumerable<string> poolFiles)
    {
        // Duplicates are removed first: a path listed twice would otherwise form a two-entry name
        // group in Match and be counted as ambiguous.
        var pool = poolFiles.Distinct(StringComparer.Ordinal).ToList();
        var ext = Path.GetExtension(projectPath).ToLowerInvariant();

        // FCPXML ships as a document package: a directory with the .fcpxml inside.
        if (ext == ".fcpxmld") { projectPath = DecutTimelineReader.ResolveFile(projectPath); ext = ".fcpxml"; }

        if (ext == ".prproj")
        {
            return ReadPremiere(projectPath, pool);
        }

        var refs = ext switch
        {
            ".fcpxml" => ReadFcpXml(projectPath),
            ".otio" => ReadOtio(projectPath),
            ".aaf" => ReadAaf(projectPath, pool),
            ".xml" or ".xmeml" => ReadXmeml(projectPath),
            _ => throw new InvalidOperationException(
                "Decut reads Premiere projects (.prproj) and timelines exported as xmeml (.xml), " +
                "FCPXML (.fcpxml) or OTIO (.otio). Resolve projects (.drp) keep their media " +
                "references in an internal format: export the timeline from Resolve as FCPXML " +
                "or xmeml and choose that file."),
        };
        // The kind is passed without its dot, for example "fcpxml", and Match turns it into the
        // display label.
        return Match(projectPath, ext.TrimStart('.'), refs, pool);
    }

    /// <summary>Every file path the project names, ignoring anonymous media references.</summary>
    public static IReadOnlyList<string> ReferencedFiles(string projectPath)
    {
        var ext = Path.GetExtension(projectPath).ToLowerInvariant();
        if (ext == ".fcpxmld") { projectPath = DecutTimelineReader.ResolveFile(projectPath); ext = ".fcpxml"; }
        IEnumerable<string> refs = ext switch
        {
            ".prproj" => PremiereProjectReader.Read(projectPath).Media.Where(m => m.Path != null).Select(m => m.Path!),
            ".fcpxml" => ReadFcpXml(projectPath),
            ".otio" => ReadOtio(projectPath),
            ".aaf" => ReadAaf(projectPath, new List<string>()),
            ".xml" or ".xmeml" => ReadXmeml(projectPath),
            _ => [],
        };
        return refs.Where(IsFilePath).Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Accepts Unix-style absolute paths such as "/media/a.mov" and drive paths such as "C:\a.mov";
    /// "C:" alone fails the length test, and relative paths or URLs are rejected.
    /// </summary>
    public static bool IsFilePath(string s) =>
        !string.IsNullOrEmpty(s) && (s[0] == '/' || (s.Length > 2 && s[1] == ':'));

    static ConformProjectInfo ReadPremiere(string path, List<string> pool)
    {
        var project = PremiereProjectReader.Read(path);
        var catalog = new DecutCatalog();
        foreach (var p in pool)
        {
            // Each catalog entry records the file's length and last write time in ticks; a pool
            // file that raises IOException is left out of the catalog.
            try { var fi = new FileInfo(p); catalog.Add(new DecutCatalogFile(p, fi.Length, fi.LastWriteTimeUtc.Ticks, null)); }
            catch (IOException) { }
        }
        var joined = DecutReferenceJoin.Resolve(project, catalog);
        // Counts are per media path: a path is missing or ambiguous only when every
        // reference to it is.
        var matched = DecutReferenceJoin.Usage(joined)
            .Where(u => u.Projects.Count > 0).Select(u => u.File.Path).ToHashSet(StringComparer.Ordinal);
        // Distinct file paths only, so a clip used many times counts once.
        int refCount = project.Media.Where(m => IsFilePath(m.Path!)).Select(m => m.Path!).Distinct(StringComparer.Ordinal).Count();
        var byMedia = joined.Where(r => IsFilePath(r.Reference.MediaPath!)).GroupBy(r => r.Reference.MediaPath!, StringComparer.Ordinal).ToList();
        int notInPool = byMedia.Count(g => g.All(r => r.Matches.Count == 0));
        // A path with one exactly matched reference and one ambiguous reference is counted neither
        // as missing nor as ambiguous.
        int ambiguous = byMedia.Count(g => g.All(r => r.Matches.Count > 1));
        return new ConformProjectInfo(path, "Premiere project", refCount, matched, notInPool, ambiguous);
    }

    static string FromUrl(string url) => DecutTimelineReader.FromUrl(url);

    /// <summary>
    /// Each pathurl element's URL is turned into a path; URLs that yield an empty string are
    /// dropped.
    /// </summary>
    static IReadOnlyList<string> ReadXmeml(string path) =>
        XDocument.Load(path).Descendants("pathurl").Select(e => FromUrl(e.Value))
            .Where(s => s.Length > 0).Distinct(StringComparer.Ordinal).ToList();

    static IReadOnlyList<string> ReadAaf(string path, List<string> pool)
    {
        var inPool = new HashSet<string>(pool, StringComparer.Ordinal);
        return DecutAafReader.Read(path).Media
            .SelectMany(m => m.Urls)
            // A locator can yield several candidate paths: prefer one that is in the pool,
            // otherwise take the last candidate.
            .Select(u =>
            {
                var cands = DecutAafReader.PathCandidates(u);
                return cands.FirstOrDefault(inPool.Contains) ?? cands[^1];
            })
            .Distinct(StringComparer.Ordinal).ToList();
    }

    static IReadOnlyList<string> ReadFcpXml(string path)
    {
        // References are the src of media-rep and asset elements; media-reps marked as
        // proxy media are skipped.
        return XDocument.Load(path).Descendants()
            .Where(e => (e.Name.LocalName == "media-rep" || e.Name.LocalName == "asset")
                        && e.Attribute("src") != null
                        && e.Attribute("kind")?.Value != "proxy-media")
            .Select(e => FromUrl(e.Attribute("src")!.Value))
            .Where(s => s.Length > 0).Distinct(StringComparer.Ordinal).ToList();
    }

    static IReadOnlyList<string> ReadOtio(string path)
    {
        var found = new List<string>();
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        Walk(doc.RootElement);
        return found.Where(s => s.Length > 0).Distinct(StringComparer.Ordinal).ToList();

        // Recursively visits every object and array, collecting each string-valued target_url at
        // any depth; a target_url that is not a string is walked like any other value, and scalars
        // end the recursion.
        void Walk(JsonElement e)
        {
            if (e.ValueKind == JsonValueKind.Object)
            {
                foreach (var p in e.EnumerateObject())
                {
                    if (p.Name == "target_url" && p.Value.ValueKind == JsonValueKind.String)
                    {
                        found.Add(FromUrl(p.Value.GetString()!));
                    }
                    else
                    {
                        Walk(p.Value);
                    }
                }
            }
            else if (e.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in e.EnumerateArray()) Walk(item);
            }
        }
    }

    internal static string NameOf(string path)
    {
        // Both separators are searched, so "C:\clips\b.mov" and "/clips/b.mov" both give "b.mov";
        // a path with no separator is returned whole.
        int i = path.LastIndexOfAny(['/', '\\']);
        return i < 0 ? path : path[(i + 1)..];
    }

    static ConformProjectInfo Match(string projectPath, string kind, IReadOnlyList<string> refs, List<string> pool)
    {
        var poolSet = new HashSet<string>(pool, StringComparer.Ordinal);
        // Names are grouped case-insensitively, so "/a/Take.MOV" and "/b/take.mov" fall in one
        // group and make any reference named take.mov ambiguous.
        var byName = pool.GroupBy(NameOf, StringComparer.OrdinalIgnoreCase)
                         .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        var inPool = new HashSet<string>(StringComparer.Ordinal);
        int notInPool = 0, ambiguous = 0;
        foreach (var r in refs)
        {
            // An exact path match takes priority over the name fallback.
            if (poolSet.Contains(r)) { inPool.Add(r); continue; }
            if (byName.TryGetValue(NameOf(r), out var same))
            {
                // The pool path is recorded, not the reference: a reference "/old/a.mov" with a
                // pool holding only "/new/a.mov" adds "/new/a.mov".
                if (same.Count == 1) inPool.Add(same[0]);
                else ambiguous++;                       // several files share the name
            }
            else notInPool++;
        }
        // The referenced count is the length of the deduplicated reference list, and any kind
        // other than fcpxml, otio or aaf, including both xml and xmeml, is labelled as an xmeml
        // timeline.
        return new ConformProjectInfo(projectPath, kind switch
        {
            "fcpxml" => "FCPXML timeline",
            "otio" => "OTIO timeline",
            "aaf" => "AAF",
            _ => "xmeml timeline",
        }, refs.Count, inPool, notInPool, ambiguous);
    }
}
