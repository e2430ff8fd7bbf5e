using System.Globalization;

namespace SelreRa.Core.Review;

/// <summary>One check result as it was at the moment a run was recorded. Enough to say later what the first run found, without carrying the whole report, and enough, through the fingerprint, to say of a result in a later report whether it is new or has been seen before.</summary>
public sealed class SnapshotFinding
{
    public string Fingerprint { get; set; } = "";
    public string Severity { get; set; } = "";
    public string CheckName { get; set; } = "";
    public string Asset { get; set; } = "";
    public string Message { get; set; } = "";
}

/// <summary>One automated run's findings, kept so the next is compared against it rather than shown in isolation.</summary>
public sealed class RunSnapshot
{
    public DateTime CompletedUtc { get; set; }
    public string Verdict { get; set; } = "";
    public List<SnapshotFinding> Findings { get; set; } = new();
}

/// <summary>
/// What the last run found that the one before it did not: findings that are new, ones that have been answered since, and ones that changed between them. A finding counts as the same one across two runs when its fingerprint matches; one that differs but stays on the same check and asset is reported as changed.
/// </summary>
public sealed class RunComparison
{
    public DateTime PreviousUtc { get; init; }
    public string PreviousVerdict { get; init; } = "";
    public string CurrentVerdict { get; init; } = "";
    public IReadOnlyList<SnapshotFinding> New { get; init; } = Array.Empty<SnapshotFinding>();
    public IReadOnlyList<SnapshotFinding> Resolved { get; init; } = Array.Empty<SnapshotFinding>();
    public IReadOnlyList<(SnapshotFinding From, SnapshotFinding To)> Changed { get; init; } = Array.Empty<(SnapshotFinding, SnapshotFinding)>();
    public int Unchanged { get; init; }
    public int NotesAdded { get; init; }
    public int NotesRemoved { get; init; }
    /// <summary>
    /// A change of verdict alone counts as a change, even with identical findings and no notes.
    /// </summary>
    public bool AnyChange => New.Count + Resolved.Count + Changed.Count + NotesAdded + NotesRemoved > 0 || PreviousVerdict != CurrentVerdict;

    public string PreviousText => PreviousUtc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC";

    public string Counts
    {
        get
        {
            var parts = new List<string>();
            if (New.Count > 0) parts.Add(New.Count + " new");
            if (Resolved.Count > 0) parts.Add(Resolved.Count + " resolved");
            if (Changed.Count > 0) parts.Add(Changed.Count + " changed");
            // The unchanged count is only shown next to some other change; on its own the text
            // says nothing moved.
            if (parts.Count == 0) return "no change in the findings";
            if (Unchanged > 0) parts.Add(Unchanged + " unchanged");
            return string.Join(", ", parts);
        }
    }

    public string Sentence
    {
        get
        {
            var s = $"Since the previous run ({PreviousText}, {PreviousVerdict}): {Counts}";
            var notes = new List<string>();
            if (NotesAdded > 0) notes.Add(NotesAdded + (NotesAdded == 1 ? " note added" : " notes added"));
            if (NotesRemoved > 0) notes.Add(NotesRemoved + (NotesRemoved == 1 ? " note removed" : " notes removed"));
            if (notes.Count > 0) s += "; " + string.Join(", ", notes);
            if (PreviousVerdict != CurrentVerdict)
                s += $". The verdict went from {(PreviousVerdict)} to {CurrentVerdict}";
            return s + ".";
        }
    }
}

public static class RunHistory
{
    /// <summary>How many earlier runs are kept for comparison. Old ones are thrown away — the comparison is "since the last run", so there is no need to carry the whole back catalogue around inside every review.</summary>
    public const int Keep = 10;

    /// <summary>
    /// Only a complete Pass or Issues verdict is recorded or compared; anything else, or anything
    /// partial, is left out.
    /// </summary>
    public static bool Comparable(SelreRa.Core.DCP.RunVerdict v)
        => v.Kind is SelreRa.Core.DCP.RunVerdictKind.Pass or SelreRa.Core.DCP.RunVerdictKind.Errors && !v.IsPartial;

    private static DateTime Utc(SelreRa.Core.DCP.DcpCheckReport run) => run.CompletedAt.ToUniversalTime();

    /// <summary>
    /// Remember this run so the next one is measured against it. A partial report is refused outright: "only part of what was asked happened" is not a verdict on the package, and a later comparison against it would be wrong in a way no one could see.
    /// </summary>
    public static bool Record(PackageReview review, SelreRa.Core.DCP.DcpCheckReport run,
        SelreRa.Core.DCP.RunVerdict automated)
    {
        if (!Comparable(automated)) return false;
        var at = Utc(run);
        // The same run opened twice is one run, and recorded once.
        if (review.Runs.Any(r => r.CompletedUtc == at)) return false;

        var snap = new RunSnapshot { CompletedUtc = at, Verdict = automated.Badge };
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // This order sets the numbering: errors first, then warnings, then the rest, each by check
        // name. A first run with error A and warning B gives A D-001 and B D-002.
        foreach (var r in (run.Results ?? new()).OrderBy(r => Rank(r.Severity)).ThenBy(r => r.CheckName, StringComparer.Ordinal))
        {
            var fp = ReviewFingerprint.Of(r);
            // Two results with the same fingerprint in one run are kept once, so each fingerprint
            // gets one number.
            if (!seen.Add(fp)) continue;
            snap.Findings.Add(new SnapshotFinding
            {
                Fingerprint = fp,
                Severity = r.Severity ?? "",
                CheckName = r.CheckName ?? "",
                Asset = r.Asset ?? "",
                Message = r.Description ?? "",
            });
            // A number, once given, stays with its fingerprint. A finding that comes back after
            // being resolved keeps its old number, and the counter only grows. Dropping old runs
            // does not remove their numbers.
            if (!review.FindingNumbers.ContainsKey(fp))
                review.FindingNumbers[fp] = review.NextFindingNumber++;
        }
        review.Runs.Add(snap);
        // Sorting by time places a run opened later than a newer one in its right order, so
        // trimming always drops the oldest. With 11 runs, the first one is removed.
        review.Runs = review.Runs.OrderBy(r => r.CompletedUtc).ToList();
        if (review.Runs.Count > Keep) review.Runs.RemoveRange(0, review.Runs.Count - Keep);
        return true;
    }

    private static int Rank(string? sev) => (sev ?? "").ToLowerInvariant() switch
    {
        "error" => 0, "warning" => 1, _ => 2,
    };

    /// <summary>The D-number of a finding, or nothing when it has never been recorded in a run.</summary>
    public static string NumberOf(PackageReview? review, SelreRa.Core.DCP.DcpCheckResult r)
    {
        if (review is null) return "";
        // Numbers are padded to three digits: 7 gives D-007 and 1234 gives D-1234.
        return review.FindingNumbers.TryGetValue(ReviewFingerprint.Of(r), out var n) ? "D-" + n.ToString("000", CultureInfo.InvariantCulture) : "";
    }

    /// <summary>The D-number of a finding held in a snapshot, through its fingerprint — which is how the later run refers to it.</summary>
    public static string NumberOf(PackageReview? review, SnapshotFinding f)
    {
        if (review is null) return "";
        return review.FindingNumbers.TryGetValue(f.Fingerprint, out var n) ? "D-" + n.ToString("000", CultureInfo.InvariantCulture) : "";
    }

    /// <summary>
    /// What this run found that the one before it did not, and what has since been fixed. "Seen before" is matched on the fingerprint alone. The one exception is a finding pairing up one-for-one with a resolved finding of the same check on the same asset; that pair is reported as changed rather than as one new and one resolved.
    /// </summary>
    public static RunComparison? Compare(PackageReview? review, SelreRa.Core.DCP.DcpCheckReport run)
    {
        if (review is null) return null;
        var at = Utc(run);
        // The run must have been recorded by Record first. A partial or refused run never is, so
        // it gets no comparison.
        var current = review.Runs.FirstOrDefault(r => r.CompletedUtc == at);
        if (current is null) return null;
        // The previous run is the latest one before this run in time, not the one before it in the
        // list.
        var prev = review.Runs.Where(r => r.CompletedUtc < at).OrderByDescending(r => r.CompletedUtc).FirstOrDefault();
        if (prev is null) return null;

        var had = prev.Findings.ToDictionary(f => f.Fingerprint);
        var has = current.Findings.ToDictionary(f => f.Fingerprint);
        var added = current.Findings.Where(f => !had.ContainsKey(f.Fingerprint)).ToList();
        var gone = prev.Findings.Where(f => !has.ContainsKey(f.Fingerprint)).ToList();

        var changed = new List<(SnapshotFinding From, SnapshotFinding To)>();
        // The loop goes over a copy because added is shrunk inside it. Each new finding pairs with
        // the first unpaired resolved one on the same check and asset.
        foreach (var f in added.ToList())
        {
            var match = gone.FirstOrDefault(g => string.Equals(g.CheckName, f.CheckName, StringComparison.Ordinal)
                                              && string.Equals(g.Asset, f.Asset, StringComparison.Ordinal));
            if (match is null) continue;
            changed.Add((match, f));
            added.Remove(f);
            gone.Remove(match);
        }

        // Notes are counted by time against the previous run only, not against this run.
        return new RunComparison
        {
            PreviousUtc = prev.CompletedUtc,
            PreviousVerdict = prev.Verdict,
            CurrentVerdict = current.Verdict,
            New = added,
            Resolved = gone,
            Changed = changed,
            Unchanged = current.Findings.Count(f => had.ContainsKey(f.Fingerprint)),
            NotesAdded = review.Notes.Count(n => n.CreatedUtc > prev.CompletedUtc),
            NotesRemoved = review.RemovedNotes.Count(n => (n.EditedUtc ?? default) > prev.CompletedUtc),
        };
    }

}
