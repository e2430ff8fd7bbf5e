/*
 * Each review action asks through FormSheet, which gives null when cancelled or else the answers
 * keyed by each field's Key, and passes what was answered to the view model. The note actions
 * share OnSelectedNote: it needs a view model and a ReviewNoteRow selected in NoteList, runs the
 * action, and only on true selects that note again by its Id. Remove acts on the selection
 * directly and selects nothing again. The checklist and the sign-off each ask once and save or
 * return the whole answer together.
 */
using Avalonia.Interactivity;
using SelreRa.Avalonia.Common;
using SelreRa.Core.Review;

namespace SelreRa.DCP.Host.Avalonia;

/// <summary>The review's notes, checklist and sign-off, asked for through the form sheet.</summary>
public partial class MainWindow
{
    /// <summary>One line of text asked for; null when the sheet is cancelled.</summary>
    private async Task<string?> AskTextAsync(string title, string message, string label, string value = "")
    {
        var answer = await FormSheet.ShowAsync(this, title, message,
            new[] { new FormField { Key = "text", Label = label, Kind = FormFieldKind.Text, Value = value } }, title);
        // The single field's key is "text", so a filled sheet always has that entry.
        return answer?["text"];
    }

    /// <summary>Runs <paramref name="act"/> on the selected note, then selects it again.</summary>
    private async Task OnSelectedNote(Func<MainWindowViewModel, ReviewNoteRow, Task<bool>> act)
    {
        if (_vm is not { } vm || NoteList.SelectedItem is not ReviewNoteRow row) return;
        // The row is looked up afresh in ReviewNoteRows by Id; if no row has that Id,
        // FirstOrDefault gives null and the selection clears.
        if (await act(vm, row))
            NoteList.SelectedItem = vm.ReviewNoteRows.FirstOrDefault(r => r.Id == row.Id);
    }

    /// <summary>
    /// The reply is added only when the sheet is not cancelled, since a null text fails the pattern
    /// and short-circuits the &amp;&amp;.
    /// </summary>
    private async void OnNoteReply(object? sender, RoutedEventArgs e) => await OnSelectedNote(async (vm, row) =>
        await AskTextAsync("Reply", "A reply to note " + row.Note.NumberLabel + ": " + row.Note.Text, "Reply") is { } text
        && vm.AddNoteReply(row.Id, text));

    private async void OnNoteAssign(object? sender, RoutedEventArgs e) => await OnSelectedNote(async (vm, row) =>
    {
        // Only roster choices with a person are offered; "Nobody" is put first in the list, and
        // the current assignee's name is the preset value.
        var people = ReviewerSheet.Choices(vm.Roster).Where(c => c.Person != null).ToList();
        var answer = await FormSheet.ShowAsync(this, "Assign", "Who is to look at note " + row.Note.NumberLabel + "?",
            new[] { new FormField { Key = "who", Label = "Assignee", Kind = FormFieldKind.Choice,
                Choices = people.Select(p => p.Label).Prepend("Nobody").ToList(), Value = row.Note.AssigneeName } }, "Assign");
        // The person is found by matching the chosen label back to its choice.
        return answer != null && vm.SetNoteAssignee(row.Id, people.FirstOrDefault(p => p.Label == answer["who"]).Person);
    });

    private async void OnNoteEdit(object? sender, RoutedEventArgs e) => await OnSelectedNote(async (vm, row) =>
    {
        var n = row.Note;
        // Category and severity are shown and chosen by their labels, and are parsed back from
        // those labels when saved.
        var answer = await FormSheet.ShowAsync(this, "Edit Note", "Note " + n.NumberLabel + " at " + n.TimecodeText, new[]
        {
            new FormField { Key = "text", Label = "Note", Kind = FormFieldKind.Text, Value = n.Text },
            new FormField { Key = "category", Label = "Category", Kind = FormFieldKind.Choice,
                Choices = ReviewNotes.Categories.Select(ReviewNotes.Label).ToList(), Value = ReviewNotes.Label(n.Category) },
            new FormField { Key = "severity", Label = "Severity", Kind = FormFieldKind.Choice,
                Choices = ReviewNotes.Severities.Select(ReviewNotes.Label).ToList(), Value = ReviewNotes.Label(n.Severity) },
        }, "Save");
        return answer != null && vm.EditReviewNote(n.Id, ReviewNotes.ParseCategory(answer["category"]),
            ReviewNotes.ParseSeverity(answer["severity"]), answer["text"]);
    });

    /// <summary>Moves the selected note to the playhead; an issue's other end keeps its distance.</summary>
    private async void OnNoteMove(object? sender, RoutedEventArgs e) => await OnSelectedNote((vm, row) =>
    {
        var n = row.Note;
        // The out end moves by the same distance as the note's frame: a note at 100 with its out
        // at 150, moved to a playhead at 300, gets its out at 350.
        return Task.FromResult(vm.MoveReviewNote(n.Id, _frame, n.OutFrame + (_frame - n.Frame), TotalFrames));
    });

    private async void OnNoteVerify(object? sender, RoutedEventArgs e) =>
        await OnSelectedNote((vm, row) => Task.FromResult(vm.VerifyReviewNote(row.Id)));

    private async void OnNoteClearPin(object? sender, RoutedEventArgs e) =>
        await OnSelectedNote((vm, row) => Task.FromResult(vm.ClearNotePin(row.Id)));

    private void OnNoteRemove(object? sender, RoutedEventArgs e)
    {
        if (NoteList.SelectedItem is ReviewNoteRow row) _vm?.RemoveReviewNote(row.Id);
    }

    /// <summary>The checklist's items, whether approval needs them, and the ticks on this package's copy.</summary>
    private async void OnChecklist(object? sender, RoutedEventArgs e)
    {
        // Needs an open review; without one nothing is asked.
        if (_vm is not { CurrentReview: { } review } vm) return;
        var fields = new List<FormField>
        {
            new() { Key = "items", Label = "Items", Kind = FormFieldKind.Multiline, Value = vm.ChecklistItemsText, Hint = "One item a line." },
            new() { Key = "required", Label = "Approval", Kind = FormFieldKind.Check, Value = vm.ChecklistRequiredPref ? "true" : "false",
                Hint = "Approving needs every item reviewed" },
        };
        // One tick box per item of this review's checklist, keyed "tick:" plus the item's text, so
        // each answer can be traced back to its item.
        fields.AddRange(review.Checklist.Select(c => new FormField
        {
            Key = "tick:" + c.Item, Label = "Reviewed", Kind = FormFieldKind.Check, Group = "ticks", Hint = c.Item, Value = c.Done ? "true" : "false",
        }));
        var answer = await FormSheet.ShowAsync(this, "Checklist", Checklists.Summary(review), fields, "Save");
        if (answer == null) return;
        // a.Key[5..] drops the five-character "tick:" prefix, so "tick:Sound sync" gives back
        // "Sound sync"; check fields answer "true" or "false".
        vm.SaveChecklist(answer["items"], answer["required"] == "true",
            answer.Where(a => a.Key.StartsWith("tick:")).Select(a => (a.Key[5..], a.Value == "true")).ToList());
    }

    /// <summary>The sign-off's meaning, among those the review allows, and its comment; null when cancelled.</summary>
    private async Task<(SignOffMeaning Meaning, string Comment)?> AskSignOffAsync(MainWindowViewModel vm)
    {
        var (allowed, refusal) = vm.SignOffChoices();
        // When the view model gives a refusal, it follows the subject on its own line in the
        // sheet's message.
        var answer = await FormSheet.ShowAsync(this, "Sign Off", vm.SignOffSubject() + (refusal != null ? "\n" + refusal : ""), new[]
        {
            new FormField { Key = "meaning", Label = "Meaning", Kind = FormFieldKind.Choice, Choices = allowed.Select(SignOffs.Label).ToList(),
                Value = vm.SuggestedMeaning() is { } m ? SignOffs.Label(m) : "" },
            new FormField { Key = "comment", Label = "Comment", Kind = FormFieldKind.Multiline },
        }, "Sign");
        // The chosen label is parsed back to a meaning; the comment may be empty.
        return answer == null ? null : (SignOffs.Parse(answer["meaning"]), answer["comment"]);
    }
}
