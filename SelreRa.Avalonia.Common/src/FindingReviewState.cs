using System.ComponentModel;
using SelreRa.Core.DCP;
using SelreRa.Core.Review;

namespace SelreRa.Avalonia.Common;

/// <summary>
/// The operator's recorded judgment of a finding, bound into the report row's
/// Review button: its standing state plus the line reported on it. Observable,
/// raising PropertyChanged for each of its properties, so the bound view updates
/// when a judgment is taken or withdrawn. The review is separate from the finding:
/// changing it never changes the engine's finding or verdict.
/// </summary>
public sealed class FindingReviewState : INotifyPropertyChanged
{
    /// <summary>
    /// Raised only from Show, once per property, since every property is set privately there.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The standing judgment; <see cref="FindingStatus.Open"/> when the finding has no review.</summary>
    public FindingStatus Status { get; private set; }

    /// <summary>The line reported on the finding; blank when none is on record.</summary>
    public string Line { get; private set; } = "";

    /// <summary>
    /// True when the judgment is an inherited one: it was taken before the run
    /// that reported the finding completed.
    /// </summary>
    public bool CarriedForward { get; private set; }

    /// <summary>
    /// Open means no judgment, so every label and tip below goes blank when this is false.
    /// </summary>
    public bool HasStatus => Status != FindingStatus.Open;

    /// <summary>Upper-case for the report's status tag column.</summary>
    public string Tag => HasStatus ? PackageReview.Label(Status).ToUpperInvariant() : "";

    /// <summary>As taken, for the button.</summary>
    public string Word => HasStatus ? PackageReview.Label(Status) : "";

    /// <summary>Whether the judgment settles the finding.</summary>
    public bool Resolved => Status is FindingStatus.Waived or FindingStatus.FalsePositive;

    /// <summary>The theme token for the button's tint: error, warning, or the muted colour.</summary>
    public string TokenKey => Status switch
    {
        FindingStatus.Confirmed => "Raldenix.ErrorBrush",
        FindingStatus.Waived => "Raldenix.WarnBrush",
        _ => "Raldenix.TextMutedBrush",
    };

    /// <summary>Review…, or the judgment plus a chevron, "Confirmed ▾".</summary>
    public string ButtonText => HasStatus ? PackageReview.Label(Status) + " ▾" : "Review…";

    /// <summary>
    /// The button's tooltip: the line reported on the finding, then a note when it is carried forward.
    /// </summary>
    public string Tip => HasStatus
        ? Line + (CarriedForward
            ? "\n\nCarried forward from an earlier run: the same finding (check, asset and message) was reported again."
            : "")
        : "";

    /// <summary>
    /// Always has its text, even with no judgment; the reported line and any carried-forward note
    /// follow only once a judgment stands.
    /// </summary>
    public string ReviewTip =>
        "Record your judgment of this finding: Confirmed, Waived for this delivery, or a False positive, with a reason."
        + " The engine's finding and verdict are not changed." + (HasStatus ? "\n\n" + Tip : "");

    /// <summary>
    /// Take the judgment from the asset's current review. A judgment whose
    /// <see cref="FindingReview.AtUtc"/> is before <paramref name="runCompletedUtc"/>
    /// is reported as carried forward.
    /// </summary>
    public void Show(FindingReview? review, DateTime runCompletedUtc)
    {
        // Status is set first because HasStatus, and so the Line and CarriedForward steps below,
        // read the new Status rather than the previous one.
        Status = review?.Status ?? FindingStatus.Open;
        Line = review is null || !HasStatus ? "" : DcpReportExport.ReviewByLineFor(review) + ": " + review.Reason;
        // Only a standing judgment can be carried forward: withdrawing a review to Open clears the
        // flag even when the record's time is earlier than the run.
        CarriedForward = review is not null && HasStatus && review.AtUtc < runCompletedUtc;
        // Every derived property is raised by name because none has a setter of its own; a
        // property left out of this list would keep showing its old value in the bound button.
        foreach (var name in new[] { nameof(Status), nameof(HasStatus), nameof(Tag), nameof(Word), nameof(Resolved),
            nameof(TokenKey), nameof(ButtonText), nameof(ReviewTip), nameof(Line), nameof(CarriedForward), nameof(Tip) })
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
