using SelreRa.Core.Review;

namespace SelreRa.Avalonia.Common;

/// <summary>
/// What one reviewer's sheet holds and what its buttons do. The sheet
/// is the whole of the behaviour; an application keeps only this host.
/// </summary>
public sealed class ReviewerSheetHost
{
    /// <summary>
    /// The roster as it is. Read every time the sheet is shown or used,
    /// so a change made elsewhere is there when it next draws.
    /// </summary>
    public required ReviewerRoster Roster { get; init; }

    /// <summary>
    /// The Person ID against which the review runs now, typed or picked
    /// from the roster, with nothing saved.
    /// </summary>
    public required Func<string> CurrentId { get; init; }

    /// <summary>The identity read from the typed Person ID.</summary>
    public Func<ReviewerIdentity> Typed { get; init; } = () => ReviewerIdentity.None;

    /// <summary>Save the roster where the other reviewer lists are.</summary>
    public required Action SaveRoster { get; init; }

    /// <summary>
    /// Use this reviewer, the same as picking them from the roster.
    /// </summary>
    public required Action<Reviewer> Choose { get; init; }

    /// <param name="sheet">
    /// The sheet the answer is asked over, so the warning appears over
    /// it rather than over the window behind it.
    /// </param>
    public required Func<global::Avalonia.Controls.Window, Reviewer, Task<bool>> DeleteAsync { get; init; }

    /// <param name="sheet">
    /// The sheet the file panel is shown over.
    /// </param>
    public required Func<global::Avalonia.Controls.Window, Task> ExportAsync { get; init; }

    /// <param name="sheet">
    /// The sheet the file panel and the answer are shown over.
    /// </param>
    public required Func<global::Avalonia.Controls.Window, Task> ImportAsync { get; init; }

    /// <summary>Say what happened, in the application's status line.</summary>
    public Action<string> Status { get; init; } = _ => { };

    /// <summary>
    /// What the application's status line says now.
    /// </summary>
    public Func<string> ReadStatus { get; init; } = () => "";

    /// <summary>
    /// Where the review says a report was sent from, or null when the
    /// application does not say.
    /// </summary>
    public Func<string?> CoverFrom { get; init; } = () => null;

    /// <summary>
    /// A shade over the application's main view while a panel is shown
    /// over this sheet.
    /// </summary>
    public Func<IDisposable?> EnterModal { get; init; } = () => null;
}
