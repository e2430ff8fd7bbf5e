using System;
using System.Collections.Generic;
using System.IO;

namespace SelreRa.Core.Decut.Nle;

/// <summary>One file of the managed set, as the reference join sees it.</summary>
public sealed record DecutCatalogFile(string Path, long Size, long MtimeTicks, double? DurationSeconds);

/// <summary>The managed files, looked up by full path and by file name.</summary>
public sealed class DecutCatalog
{
    readonly Dictionary<string, DecutCatalogFile> _byPath = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, List<DecutCatalogFile>> _byName = new(StringComparer.OrdinalIgnoreCase);

    public void Add(DecutCatalogFile file)
    {
        if (_byPath.TryGetValue(file.Path, out var old))
            _byName[System.IO.Path.GetFileName(old.Path)].Remove(old);
        _byPath[file.Path] = file;
        var name = System.IO.Path.GetFileName(file.Path);
        if (!_byName.TryGetValue(name, out var list)) _byName[name] = list = [];
        list.Add(file);
    }

    public DecutCatalogFile? ByPath(string path) => _byPath.GetValueOrDefault(path);

    public IReadOnlyList<DecutCatalogFile> ByName(string name) =>
        _byName.TryGetValue(name, out var list) ? list : [];
}

/// <summary>One project reference and the catalog files it may point at, strongest level first.</summary>
public sealed record DecutResolvedReference(
    string ProjectPath,
    PremiereReference Reference,
    DecutMatchLevel Level,
    int Score,
    IReadOnlyList<DecutCatalogFile> Matches)
{
    /// <summary>Exactly one candidate: the reference names that file.</summary>
    public bool Definite => Matches.Count == 1;
}

/// <summary>One file's use by the read projects: definite users, possible users, the number of
/// definite references and the merged source ranges they use.</summary>
public sealed record DecutFileUsage(
    DecutCatalogFile File,
    IReadOnlyList<string> Projects,
    IReadOnlyList<string> PossibleProjects,
    int References,
    IReadOnlyList<(double In, double Out)> UsedRanges,
    DecutMatchLevel Level);
