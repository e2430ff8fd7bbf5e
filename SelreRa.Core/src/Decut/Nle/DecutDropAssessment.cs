using System;
using System.Collections.Generic;
using System.Linq;

namespace SelreRa.Core.Decut.Nle;

/// <summary>
/// Assesses removing a file from the managed set. Everything here is derived from what the program already holds —
/// project references and the recorded content equivalences.
/// </summary>
public static class DecutDropAssessment
{
    /// <summary>
    /// Whether dropping <paramref name="path"/> is safe for the read projects, and why: usage from project references,
    /// copies from recorded equivalences. A copy that is itself being dropped does not count as a remaining copy.
    /// </summary>
    public static DecutDropImpact Assess(
        string path,
        IEnumerable<DecutFileUsage> usage,
        DecutEquivalenceGroups? groups = null,
        IEnumerable<string>? alsoDropping = null)
    {
        var use = usage.FirstOrDefault(x => string.Equals(x.File.Path, path, StringComparison.OrdinalIgnoreCase));
        // The assessed path always counts as dropped, even if the caller did not list it.
        var dropping = new HashSet<string>(alsoDropping ?? [], StringComparer.OrdinalIgnoreCase) { path };
        // Without equivalence groups there are never any remaining copies.
        var copies = groups?.Siblings(path).Where(s => !dropping.Contains(s)).ToList() ?? [];
        if (use is null)
        {
            return new DecutDropImpact(path, DecutDropStatus.NotReferenced, [], [], 0, [], copies);
        }

        // A remaining copy outranks definite use, so a file used by projects but duplicated
        // elsewhere reports ReferencedCopyRemains. Definite use outranks possible use.
        var status = use.Projects.Count == 0 && use.PossibleProjects.Count == 0
            ? DecutDropStatus.NotReferenced
            : copies.Count > 0
                ? DecutDropStatus.ReferencedCopyRemains
                : use.Projects.Count > 0
                    ? DecutDropStatus.ReferencedDefinitely
                    : DecutDropStatus.ReferencedPossibly;
        return new DecutDropImpact(path, status, use.Projects, use.PossibleProjects, use.References, use.UsedRanges, copies);
    }
}

/// <summary>One proposed drop and the facts behind its status.</summary>
public sealed record DecutDropImpact(
    string Path,
    DecutDropStatus Status,
    IReadOnlyList<string> Projects,
    IReadOnlyList<string> PossibleProjects,
    int References,
    IReadOnlyList<(double In, double Out)> UsedRanges,
    IReadOnlyList<string> RemainingCopies)
{
    /// <summary>True only when no read project references the file.</summary>
    public bool SafeForReadProjects => Status == DecutDropStatus.NotReferenced;

    /// <summary>True when the file is not referenced, or a copy of it remains outside the drop.</summary>
    public bool NoFootageLost => Status is DecutDropStatus.NotReferenced or DecutDropStatus.ReferencedCopyRemains;
}
