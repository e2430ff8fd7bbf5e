using SelreRa.Core.Review;
using SelreRa.Core.Common;
using System.IO;

namespace SelreRa.Avalonia.Common;

/// <summary>One reply on a note, for display: the author, when, the words.</summary>
public sealed class NoteReplyRow
{
    public NoteReplyRow(NoteReply r)
    {
        // Author and comma are left out when the author is empty, giving just the local time, e.g.
        // "2024-01-05 14:30".
        ByLine = (r.Author.Length > 0 ? r.Author + (r.ByAgent ? " (agent)" : "") + ", " : "")
            + r.AtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        Text = r.Text;
    }

    public string ByLine { get; }
    public string Text { get; }
}

/// <summary>
/// One review note for display: the number and where it is, how serious and
/// what kind, the note, who left it and when, and the replies.
/// The number (`Note.NumberLabel`), where marked (`Note.HasPin`) and its percentages
/// are shown whenever the note has them.
/// </summary>
public sealed class ReviewNoteRow
{
    private global::Avalonia.Media.Imaging.Bitmap _thumb;

    public ReviewNoteRow(ReviewNote n, int reelCount, string notesDir, string authorNowName = null)
    {
        Note = n;
        Timecode = n.Timecode;
        // The reel line shows on multi-reel projects, or when the note's reel is past the first,
        // even if only one reel is known.
        ReelLine = reelCount > 1 || n.Reel > 1
            ? $"Reel {n.Reel} · {n.ReelTimecode}"
            : "";
        SeverityLabel = ReviewNotes.Label(n.Severity).ToUpperInvariant();
        SeverityRank = (int)n.Severity;
        CategoryLabel = ReviewNotes.Label(n.Category);
        // Open notes show their text bare; any other status is prefixed in capitals, e.g.
        // "[ADDRESSED] ".
        Text = (n.Status == NoteStatus.Open ? "" : "[" + ReviewNotes.Label(n.Status).ToUpperInvariant() + "] ") + n.Text;
        ByLine = (n.Author.Length > 0 ? n.Author + ", " : "")
            + n.CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
            + (n.EditedUtc is { } e ? " (edited " + e.ToLocalTime().ToString("yyyy-MM-dd HH:mm") + ")" : "");
        // A person renamed on the roster since this was left: the name stays what it
        // was when they wrote it, and the tip says what they are now called.
        string now = authorNowName;
        // No tip when the current name is missing or differs only in letter case.
        ByTip = string.IsNullOrEmpty(now) || string.Equals(now, n.Author, StringComparison.OrdinalIgnoreCase)
            ? null
            : $"{n.Author} is now {now} on the roster.";
        Replies = [.. n.Replies.Select(r => new NoteReplyRow(r))];

        // How it was followed up. "Won't fix" or "Fixed", the reason the reviewer gave, who verified it.
        string status = n.Status == NoteStatus.WontFix && n.StatusReason.Length > 0 ? "Won't fix: " + n.StatusReason
            : n.Status == NoteStatus.Fixed && n.StatusReason.Length > 0 ? "Fixed: " + n.StatusReason
            : "";
        // The verification line goes on its own line when a status line likely precedes it;
        // "someone" stands in for a blank verifier.
        string assigned = n.IsVerified
            ? (n.Status == NoteStatus.WontFix || n.StatusReason.Length > 0 ? "\n" : "")
              + $"Verified by {(n.VerifiedBy.Length > 0 ? n.VerifiedBy : "someone")}, "
              + $"{n.VerifiedAtUtc!.Value.ToLocalTime():yyyy-MM-dd HH:mm}"
            : "";
        StatusLine = status + assigned;
        AssigneeLine = n.AssigneeName.Length > 0 ? "Assigned to " + n.AssigneeName : "";
        // Edits show the old severity, category and text; moves show the old timecode, with its
        // out point when there was one.
        RevisionTip = n.Revisions.Count == 0 ? null : "Earlier versions:\n" + string.Join("\n", n.Revisions.Select(v =>
            $"{v.AtUtc.ToLocalTime():yyyy-MM-dd HH:mm}" + (v.By.Length > 0 ? ", " + v.By : "") + ": "
            + (!v.Moved ? $"{ReviewNotes.Label(v.Severity)} {ReviewNotes.Label(v.Category)}. {v.Text}"
                : "moved, it was at " + ReviewNotes.Tc(v.PrevFrame ?? 0, n.Fps) + (v.PrevOutFrame is { } po ? " to " + ReviewNotes.Tc(po, n.Fps) : ""))));
        if (n.StatusHistory.Count > 0)
        {
            // Status history is added after the edit history, separated by a newline, so the tip
            // stays a single string.
            RevisionTip = (RevisionTip is null ? "" : RevisionTip + "\n") + "Earlier statuses:\n" + string.Join("\n", n.StatusHistory.Select(h =>
                $"{h.AtUtc.ToLocalTime():yyyy-MM-dd HH:mm}" + (h.By.Length > 0 ? ", " + h.By : "") + ": was " + ReviewNotes.Label(h.From)
                + (h.Reason.Length > 0 ? " (" + h.Reason + ")" : "") + (h.VerifiedBy.Length > 0 ? ", verified by " + h.VerifiedBy : "")));
        }
        // Only addressed notes not yet verified can be verified.
        CanVerify = n.Status is NoteStatus.Fixed && !n.IsVerified;

        // The picture saved with the note. Decoded lazily, once; a missing file is a
        // note with no picture, not a failure.
        ThumbPath = notesDir is not null && !string.IsNullOrEmpty(n.Thumbnail)
            && File.Exists(Path.Combine(notesDir, n.Thumbnail))
            ? Path.Combine(notesDir, n.Thumbnail)
            : null;
    }

    /// <summary>Exactly as typed, so editing a note can offer what it was written with.</summary>
    public ReviewNote Note { get; }
    public string Id => Note.Id;
    public long Frame => Note.Frame;
    public string Timecode { get; }
    public string ReelLine { get; }

    /// <summary>Number and where it is, when it has either (a note can have
    /// a number without a pin, and the other way round).</summary>
    public string NumberLine => string.Join(" · ", new[]
    {
        Note.NumberLabel,
        Note.HasPin ? $"annotation {Math.Round(Note.X!.Value * 100)}%, {Math.Round(Note.Y!.Value * 100)}%" : ""
    }.Where(x => x.Length > 0));

    public bool HasNumberLine => NumberLine.Length > 0;
    public string TimecodeText => Note.TimecodeText;
    public bool HasReel => ReelLine.Length > 0;
    public string SeverityLabel { get; }
    public int SeverityRank { get; }
    /// <summary>
    /// Critical and anything ranked above it count as critical; the other flags match one rank
    /// exactly.
    /// </summary>
    public bool IsCritical => SeverityRank >= (int)NoteSeverity.Critical;
    public bool IsMajor => SeverityRank == (int)NoteSeverity.Major;
    public bool IsMinor => SeverityRank == (int)NoteSeverity.Minor;
    public bool IsFyi => SeverityRank == (int)NoteSeverity.FYI;
    public string CategoryLabel { get; }
    public string Text { get; }
    public string ByLine { get; }
    public string ByTip { get; }

    /// <summary>The replies, oldest first.</summary>
    public IReadOnlyList<NoteReplyRow> Replies { get; }

    public bool HasReplies => Replies.Count > 0;

    /// <summary>How the note was followed up: "Won't fix" or "Fixed" and the reason, who verified it.
    /// Empty while there is nothing to say.</summary>
    public string StatusLine { get; }

    public bool HasStatusLine => StatusLine.Length > 0;

    /// <summary>Who is meant to have a look at it, in words. Empty when nobody is assigned.</summary>
    public string AssigneeLine { get; }

    public bool HasAssignee => AssigneeLine.Length > 0;

    /// <summary>The note's earlier versions and statuses, oldest first, one line each; null when there are none.</summary>
    public string RevisionTip { get; private set; }

    /// <summary>Whether someone could still check the note's fix: it is marked fixed but nobody has verified it.</summary>
    public bool CanVerify { get; }

    /// <summary>Local path of the picture saved with the note, or null when there is none.</summary>
    public string ThumbPath { get; }

    /// <summary>Whether this note has a picture to show.</summary>
    public bool HasThumb => ThumbPath is not null;

    /// <summary>The picture, decoded to thumbnail width: downscaling happens in the decoder.
    /// A file that cannot be decoded gives null.</summary>
    public global::Avalonia.Media.Imaging.Bitmap Thumb
    {
        get
        {
            // The decoded bitmap is cached; a failed decode leaves it null, so the decode is tried
            // again on the next read.
            if (_thumb is not null || ThumbPath is null)
            {
                return _thumb;
            }

            try
            {
                using FileStream fs = File.OpenRead(ThumbPath);
                // Decoding straight to 268 px wide keeps full-size pictures from being held in
                // memory.
                _thumb = global::Avalonia.Media.Imaging.Bitmap.DecodeToWidth(fs, 268,
                    global::Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
            }
            catch
            {
            }

            return _thumb;
        }
    }
}
