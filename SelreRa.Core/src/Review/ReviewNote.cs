using System.Text.Json.Serialization;

namespace SelreRa.Core.Review;

// ---- 3. Timecoded reviewer notes ----
//
// A note is struck at a frame, kept with its reel frame and frame rate, and carries its replies,
// earlier revisions and status history with it.

/// <summary>One reply on a note.</summary>
public sealed class NoteReply
{
    public string Id { get; set; } = "";
    public string Author { get; set; } = "";
    public string AuthorId { get; set; } = "";
    public bool ByAgent { get; set; }
    public DateTime AtUtc { get; set; }
    public string Text { get; set; } = "";
}

/// <summary>The note as it read before one edit.</summary>
public sealed class NoteRevision
{
    public string Text { get; set; } = "";
    public NoteCategory Category { get; set; }
    public NoteSeverity Severity { get; set; }
    public string By { get; set; } = "";
    public string ById { get; set; } = "";
    public DateTime AtUtc { get; set; }

    /// <summary>Whether the mark was moved rather than retyped — the words are unchanged, the frame is not.</summary>
    public bool Moved { get; set; }
    /// <summary>
    /// Set only for a moved mark; null after a plain retype.
    /// </summary>
    public long? PrevFrame { get; set; }
    public long? PrevOutFrame { get; set; }
}

public sealed class NoteStatusChange
{
    /// <summary>
    /// The status before this change; the new one is the note's current status or the next entry's
    /// From.
    /// </summary>
    public NoteStatus From { get; set; }

    public DateTime? VerifiedAtUtc { get; set; }
    public bool ByAgent { get; set; }
    public string Reason { get; set; } = "";

    public string VerifiedBy { get; set; } = "";

    public string By { get; set; } = "";
    public string ById { get; set; } = "";
    public DateTime AtUtc { get; set; }
}

/// <summary>
/// A reviewer's or agent's timecoded mark, with its author, status and verification each attributed
/// and flagged separately.
/// </summary>
public sealed class ReviewNote
{
    /// <summary>
    /// Where the note falls.
    /// </summary>
    public long Frame { get; set; }

    /// <summary>The reel frame, kept beside <see cref="Frame"/>.</summary>
    public long ReelFrame { get; set; }

    /// <summary>The reel (1-based) the frame is in.</summary>
    public int Reel { get; set; } = 1;

    /// <summary>The whole frame rate, kept with the note so its displayed timecode does not move.</summary>
    public int Fps { get; set; } = 24;

    public NoteCategory Category { get; set; }
    public NoteSeverity Severity { get; set; } = NoteSeverity.Minor;

    public NoteStatus Status { get; set; }

    public string Text { get; set; } = "";
    public string Author { get; set; } = "";
    public string AuthorId { get; set; } = "";
    public bool AuthorIsAgent { get; set; }
    public string StatusBy { get; set; } = "";
    public string StatusById { get; set; } = "";
    public bool StatusByAgent { get; set; }
    public DateTime? StatusAtUtc { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime? EditedUtc { get; set; }
    public List<NoteReply> Replies { get; set; } = [];
    public List<NoteRevision> Revisions { get; set; } = [];
    public List<NoteStatusChange> StatusHistory { get; set; } = [];
    public string StatusReason { get; set; } = "";

    /// <summary>A picture of the frame the note was struck on.</summary>
    public string Thumbnail { get; set; }

    /// <summary>The number on the note's mark.</summary>
    public int Number { get; set; }

    /// <summary>The spatial mark's place in the frame; null for a timecoded mark.</summary>
    public double? X { get; set; }
    public double? Y { get; set; }

    /// <summary>
    /// The exclusive end of a range — the note runs from <see cref="Frame"/> up to here. Null for a
    /// mark at a frame.
    /// </summary>
    public long? OutFrame { get; set; }

    /// <summary>Who verified this note.</summary>
    public string VerifiedBy { get; set; } = "";

    /// <summary>Whether an agent verified it — from the flag, not the name.</summary>
    public bool VerifiedByAgent { get; set; }

    public string VerifiedById { get; set; } = "";
    public DateTime? VerifiedAtUtc { get; set; }

    /// <summary>The reviewer kept as an ID so a rename or two reviewers with one name do not move it.</summary>
    public string AssigneeId { get; set; } = "";

    /// <summary>The name shown with the id — a label, never the key an assignment is filed under.</summary>
    public string AssigneeName { get; set; } = "";

    [JsonIgnore]
    public bool IsRange => OutFrame is { } o && o > Frame;

    /// <summary>True when the note is pinned to a point in the frame.</summary>
    [JsonIgnore]
    public bool HasPin => X is not null && Y is not null;

    /// <summary>True when someone confirmed the fix; the time is then always set.</summary>
    [JsonIgnore]
    public bool IsVerified => VerifiedAtUtc is not null;

    /// <summary>Timecode of <see cref="Frame"/> in the note's frame rate.</summary>
    [JsonIgnore]
    public string Timecode => ReviewNotes.Tc(Frame, Fps);

    [JsonIgnore]
    public string ReelTimecode => ReviewNotes.Tc(ReelFrame, Fps);

    /// <summary>The label of the note's number.</summary>
    [JsonIgnore]
    public string NumberLabel => ReviewNotes.NumberLabel(Number);

    /// <summary>The timecode of a single frame, or of the run of a range.</summary>
    [JsonIgnore]
    public string TimecodeText => IsRange ? Timecode + " to " + ReviewNotes.Tc(OutFrame!.Value, Fps) : Timecode;

    public string Id { get; set; } = "";
}
