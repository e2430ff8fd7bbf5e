namespace SelreRa.Core.DCP;

/// <summary>One labelled line inside a receipt detail popover (SPEC §20.4.6 dark popover).</summary>
public sealed record SummaryTipLine(string Label, string Text, bool Code = false);

/// <summary>
/// Content for a dark receipt detail popover: a small eyebrow, a factual headline, optional body
/// lines, and an optional muted note (used for the failure pointer, SPEC §20.4.7). Never a verdict
/// label — only what the engine reported, in completed facts.
/// </summary>
public sealed record SummaryTip(
    string Eyebrow,
    string Headline,
    IReadOnlyList<SummaryTipLine> Lines,
    string? More = null,
    string? Hint = null)
{
    /// <summary>
    /// These flags let the surface show or hide each part without null checks of its own.
    /// </summary>
    public bool HasLines => Lines.Count > 0;
    /// <summary>
    /// An empty More counts the same as none.
    /// </summary>
    public bool HasMore => !string.IsNullOrEmpty(More);
    /// <summary>
    /// An empty Hint counts the same as none, so the muted note shows only when there is text.
    /// </summary>
    public bool HasHint => !string.IsNullOrEmpty(Hint);
}

/// <summary>One receipt status segment with whatever content the surface needs (SPEC §20.4.5–.7).</summary>
public sealed record StatusSegment(
    string Text,
    SummaryTip Tip,
    StatusSegmentAction Action = StatusSegmentAction.None)
{
    /// <summary>
    /// Only None is inert; every other action takes activation.
    /// </summary>
    public bool IsClickable => Action is not StatusSegmentAction.None;
}

/// <summary>Context the completed receipt line may need — the run's duration and the
/// non-default settings under which the run happened (SPEC §18.3 & §20.4.4).</summary>
public sealed record RunSummaryContext(
    TimeSpan? Duration = null,
    string? EngineVersion = null,
    IReadOnlyList<string>? CategoriesOff = null,
    int CategoriesTotal = 0);
