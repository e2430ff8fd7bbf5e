using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SelreRa.Core.Decut.Nle;

/// <summary>
/// Resolves Premiere media references to catalog files, and aggregates the result per file. Match levels, strongest
/// first: recorded path, project-relative path, path suffix, name only. A reference with no candidate is missing.
/// </summary>
public static class DecutReferenceJoin
{
    /// <summary>
    /// Resolves each reference to path-like clip media against the catalog, in priority order: recorded path, then the
    /// project-directory relative path, then path-suffix against same-named files, then name only. Identical recorded
    /// paths and relative paths resolve once per distinct pair, not once per clip on the timeline. Where several
    /// candidates remain, those too short for the clip's source range are dropped if that narrows the set.
    /// </summary>
    public static IReadOnlyList<DecutResolvedReference> Resolve(PremiereProject project, DecutCatalog catalog)
    {
        // Keyed on the recorded and relative path pair, so a file placed on the timeline many
        // times is resolved once; the duration filter still runs per reference because each clip
        // has its own source range.
        var cache = new Dictionary<(string, string), (DecutMatchLevel Level, int Score, IReadOnlyList<DecutCatalogFile> Matches)>();
        var result = new List<DecutResolvedReference>();
        var projectDir = Path.GetDirectoryName(Path.GetFullPath(project.Path)) ?? "";
        foreach (var reference in project.References)
        {
            // References without a media path are left out of the result entirely, not reported as
            // missing.
            if (reference.MediaPath is null)
            {
                continue;
            }

            var key = (reference.MediaPath, reference.MediaRelativePath);
            if (!cache.TryGetValue(key, out var resolution))
            {
                resolution = cache[key] = ResolvePath(reference.MediaPath, reference.MediaRelativePath, projectDir, catalog);
            }

            var matches = Plausible(resolution.Matches, reference);
            result.Add(new DecutResolvedReference(project.Path, reference, resolution.Level, resolution.Score, matches));
        }

        return result;
    }

    private static (DecutMatchLevel, int, IReadOnlyList<DecutCatalogFile>) ResolvePath(
        string recorded, string relative, string projectDir, DecutCatalog catalog)
    {
        if (catalog.ByPath(recorded) is { } exact)
        {
            // Path hits score int.MaxValue so they always outrank any suffix score, which counts
            // path segments.
            return (DecutMatchLevel.ExactPath, int.MaxValue, [exact]);
        }

        // Skipped when there is no relative path or the project directory could not be derived,
        // since combining with an empty directory would resolve against the working directory.
        if (!string.IsNullOrEmpty(relative) && projectDir.Length > 0)
        {
            var viaRelative = Path.GetFullPath(Path.Combine(projectDir, relative));
            if (catalog.ByPath(viaRelative) is { } hit)
            {
                return (DecutMatchLevel.RelativePath, int.MaxValue, [hit]);
            }
        }

        var named = catalog.ByName(Path.GetFileName(recorded.Replace('\\', '/')));
        if (named.Count == 0)
        {
            return (DecutMatchLevel.Missing, 0, []);
        }

        // keep every candidate sharing the longest path suffix; ties stay ambiguous
        var recordedParts = recorded.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
        var best = 0;
        var ties = new List<DecutCatalogFile>();
        foreach (var candidate in named)
        {
            var score = CommonSuffix(recordedParts, candidate.Path.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries));
            if (score > best)
            {
                best = score;
                ties.Clear();
            }

            if (score == best)
            {
                ties.Add(candidate);
            }
        }
        // A score of 1 means only the file name matched, which adds nothing over the name lookup.
        // In that case every same-named file is returned, not just the tied ones.
        if (best < 2)
        {
            return (DecutMatchLevel.NameOnly, 1, named);
        }

        return (DecutMatchLevel.PathSuffix, best, ties);
    }

    private static int CommonSuffix(string[] a, string[] b)
    {
        var i = 0;
        // Compares from the end, case-insensitively. For example "a/Shoot/clip.mov" against
        // "b/shoot/clip.mov" gives 2.
        while (i < a.Length && i < b.Length
            && string.Equals(a[^(i + 1)], b[^(i + 1)], StringComparison.OrdinalIgnoreCase))
        {
            i++;
        }
        return i;
    }

    /// <summary>
    /// Trims candidates that cannot be the referenced file on duration alone. Only when it actually *narrows* — a proposal
    /// must come back smaller — so an ambiguity it cannot resolve is preserved visibly rather than silently collapsed
    /// into a wrong unique match or an empty list.
    /// </summary>
    private static IReadOnlyList<DecutCatalogFile> Plausible(IReadOnlyList<DecutCatalogFile> candidates, PremiereReference r)
    {
        // A list with zero or one candidates has nothing to narrow.
        if (candidates.Count < 2)
        {
            return candidates;
        }
        // Candidates with unknown duration are kept. The one second of slack allows for rounding,
        // so a 10.4 s file still fits a clip that ends at 11.4 s.
        var proposed = candidates.Where(c => c.DurationSeconds is not { } d || r.SourceOut <= d + 1).ToList();
        // If the filter keeps all candidates or none, the original list is returned unchanged.
        return proposed.Count > 0 && proposed.Count < candidates.Count ? proposed : candidates;
    }

    /// <summary>
    /// Folds references into one row per file. A reference counts as a definite use only when it is definite; otherwise
    /// every candidate file is recorded as *possibly* in use by that project, and a project already counted as a definite
    /// user of a file is not listed again as a possible one. Ranges kept per file.
    /// </summary>
    public static IReadOnlyList<DecutFileUsage> Usage(IEnumerable<DecutResolvedReference> resolved)
    {
        var definite = new Dictionary<string, (DecutCatalogFile File, HashSet<string> Projects, int Refs, List<(double, double)> Ranges, DecutMatchLevel Level)>(
            StringComparer.OrdinalIgnoreCase);
        var possible = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        foreach (var r in resolved)
        {
            // Missing references contribute nothing to usage.
            if (r.Matches.Count == 0)
            {
                continue;
            }

            if (r.Definite)
            {
                // A definite reference is attributed to its first match only.
                var f = r.Matches[0];
                if (!definite.TryGetValue(f.Path, out var entry))
                {
                    entry = (f, new(), 0, new(), r.Level);
                }
                entry.Projects.Add(r.ProjectPath);
                // Out is clamped to In, so a reversed range collapses to a single point instead of
                // producing a negative span.
                entry.Ranges.Add((r.Reference.SourceIn, Math.Max(r.Reference.SourceIn, r.Reference.SourceOut)));
                // The tuple is a value, so it has to be stored back to keep the updated count. The
                // stored level is the highest enum value seen across the file's references.
                definite[f.Path] = (entry.File, entry.Projects, entry.Refs + 1, entry.Ranges, (DecutMatchLevel)Math.Max(
                    (int)entry.Level, (int)r.Level));
            }
            else
            {
                foreach (var f in r.Matches)
                {
                    if (!possible.TryGetValue(f.Path, out var set))
                    {
                        set = possible[f.Path] = [];
                    }
                    set.Add(r.ProjectPath);
                }
            }
        }

        // The union of both key sets, so a file that only ever appears as an ambiguous candidate
        // still gets a row.
        return definite.Keys.Concat(possible.Keys).ToHashSet(StringComparer.OrdinalIgnoreCase)
            .Select(p =>
            {
                definite.TryGetValue(p, out var entry);
                possible.TryGetValue(p, out var seen);
                // A file with no definite entry has no stored record. Its record is then recovered
                // from the resolved references, which must therefore be enumerable a second time.
                var file = entry.File ?? FindFile(resolved, p);
                return new DecutFileUsage(
                    file,
                    (entry.Projects ?? [])?.OrderBy(x => x, StringComparer.Ordinal).ToList() ?? [],
                    seen?.Except(entry.Projects ?? new()).OrderBy(x => x, StringComparer.Ordinal).ToList() ?? [],
                    entry.Refs,
                    Merge(entry.Ranges),
                    entry.File is null ? DecutMatchLevel.NameOnly : entry.Level);
            })
            .OrderByDescending(u => u.Projects.Count)
            .ThenBy(u => u.File.Path, StringComparer.Ordinal)
            .ToList();
    }

    private static DecutCatalogFile FindFile(IEnumerable<DecutResolvedReference> resolved, string path)
    {
        return resolved.SelectMany(r => r.Matches).First(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));
    }

    private static IReadOnlyList<(double In, double Out)> Merge(List<(double In, double Out)>? ranges)
    {
        var result = new List<(double In, double Out)>();
        if (ranges is null)
        {
            return result;
        }

        foreach (var r in ranges.OrderBy(r => r.In))
        {
            // Ranges that touch or overlap, within 1e-9, are joined. For example (0,5), (5,8) and
            // (10,12) become (0,8) and (10,12).
            if (result.Count > 0 && r.In <= result[^1].Out + 1e-9)
            {
                result[^1] = (result[^1].In, Math.Max(result[^1].Out, r.Out));
            }
            else
            {
                result.Add(r);
            }
        }
        return result;
    }
}
