namespace SelreRa.Core.Review;

/// <summary>
/// One reviewer's tick against one checklist item.
///
/// A checker reviewing more than one reel moves between them (picture in the start, middle and end, subtitles,
/// audio sync), so an item finished on one reel has to stay finished when they come back. The entry records
/// whether the item is done, who ticked it and when.
/// </summary>
public sealed class ChecklistEntry
{
    public string Item { get; set; } = "";
    public bool Done { get; set; }
    public string Reviewer { get; set; } = "";

    /// <summary>
    /// Who ticked it, as an ID, because two reviewers can share a name. Empty on marks taken before identities
    /// were used for marks (<see cref="ReviewerRoster"/>): their name is all there is.
    /// </summary>
    public string ReviewerId { get; set; } = "";
    public DateTime AtUtc { get; set; }

    /// <summary>Marked as a result of a stored agent.</summary>
    public bool ByAgent { get; set; }
}

/// <summary>
/// The checks a package needs before it can be signed off: the list for this sort of delivery, and the ticks
/// made against it.
/// </summary>
public static class Checklists
{
    /// <summary>What a delivery is checked against when nobody has said something else.</summary>
    public static readonly IReadOnlyList<string> DefaultItems =
        ["Picture at the start", "Picture in the middle", "Picture at the end", "Subtitles", "Audio sync"];

    /// <summary>A newline-per-item document, trimmed, blanks dropped and duplicates removed keeping the first order.</summary>
    public static IReadOnlyList<string> Parse(string? text)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var items = new List<string>();
        foreach (var line in (text ?? "").Split('\n'))
        {
            // Splitting on null separators breaks on any whitespace, so a carriage return from
            // Windows line endings and runs of spaces collapse to single spaces; "  Audio
            // sync\r" becomes "Audio sync".
            var item = string.Join(' ', line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            if (item.Length > 0 && seen.Add(item))
                items.Add(item);
        }
        return items;
    }

    public static string ToText(IEnumerable<string> items) => string.Join("\n", items);

    /// <summary>
    /// Bring a review in line with its delivery's checklist.
    ///
    /// Items that were ticked and have since been dropped are kept, because dropping one must not be a way to
    /// unfinish someone else's work.
    /// </summary>
    public static void Sync(PackageReview review, IReadOnlyList<string> items, bool required)
    {
        review.ChecklistRequired = required;

        // Only unticked entries leave with their item; a ticked entry stays even when its item is
        // gone.
        review.Checklist.RemoveAll(e => !e.Done && !items.Contains(e.Item, StringComparer.OrdinalIgnoreCase));

        foreach (var it in items)
            if (!review.Checklist.Any(e => string.Equals(e.Item, it, StringComparison.OrdinalIgnoreCase)))
                review.Checklist.Add(new ChecklistEntry { Item = it });

        // The delivery's order, so the list reads the same for everyone.
        var order = items.Select((x, i) => (x, i)).ToDictionary(p => p.x, p => p.i, StringComparer.OrdinalIgnoreCase);
        // Kept entries whose item was dropped sort after every current item, in their previous
        // relative order because OrderBy is stable.
        review.Checklist = review.Checklist.OrderBy(e => order.TryGetValue(e.Item, out var i) ? i : int.MaxValue).ToList();
    }

    /// <summary>Tick or untick one item. Returns whether the item exists on this review.</summary>
    public static bool Set(PackageReview review, string item, bool done, string reviewer, DateTime atUtc,
                           bool byAgent = false, string reviewerId = "")
    {
        var e = review.Checklist.FirstOrDefault(x => string.Equals(x.Item, item, StringComparison.OrdinalIgnoreCase));
        if (e is null) return false;
        // The same change recorded twice (a click and the state it saved) leaves the first mark as it was.
        if (e.Done == done) return true;

        e.Done = done;
        // Unticking clears who, when and the agent flag, so an open item never carries a previous
        // reviewer's mark.
        e.Reviewer = done ? (reviewer ?? "").Trim() : "";
        e.ReviewerId = done ? (reviewerId ?? "").Trim() : "";
        e.AtUtc = done ? atUtc : default;
        e.ByAgent = done && byAgent;
        return true;
    }

    /// <summary>Items no-one has ticked. A review is ready to seal when this is zero.</summary>
    public static int Open(PackageReview review)
        => review is null ? 0 : review.Checklist.Count(e => !e.Done);

    public static string Summary(PackageReview review)
        => review is null || review.Checklist.Count == 0
            ? ""
            : $"{review.Checklist.Count(e => e.Done)} of {review.Checklist.Count} reviewed";
}
