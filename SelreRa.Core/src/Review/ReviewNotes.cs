using System.Text;

namespace SelreRa.Core.Review;

/// <summary>Helpers shared by every client that works with review notes - the logic lives here once.</summary>
public static class ReviewNotes
{
    /// <summary>
    /// Invariant culture keeps numbers and dates in exports and timecode the same whatever the
    /// machine's locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    public static readonly IReadOnlyList<NoteStatus> Statuses = Enum.GetValues<NoteStatus>();
    public static readonly IReadOnlyList<NoteCategory> Categories = Enum.GetValues<NoteCategory>();
    public static readonly IReadOnlyList<NoteSeverity> Severities = Enum.GetValues<NoteSeverity>();

    public static string Label(NoteCategory c) => c.ToString();
    /// <summary>
    /// Only WontFix gets a spaced label. ParseStatus matches on labels, so "Won't fix" parses back,
    /// but the bare enum name "WontFix" does not.
    /// </summary>
    public static string Label(NoteStatus s) => s == NoteStatus.WontFix ? "Won't fix" : s.ToString();
    /// <summary>
    /// Matching ignores case. Any text that matches no label, including null, falls back to Open
    /// rather than failing.
    /// </summary>
    public static NoteStatus ParseStatus(string s) =>
        Statuses.FirstOrDefault(v => string.Equals(Label(v), s, StringComparison.OrdinalIgnoreCase), NoteStatus.Open);
    public static string Label(NoteSeverity s) => s == NoteSeverity.FYI ? "FYI" : s.ToString();
    /// <summary>
    /// Unknown category text falls back to Other.
    /// </summary>
    public static NoteCategory ParseCategory(string s) =>
        Categories.FirstOrDefault(c => string.Equals(Label(c), s, StringComparison.OrdinalIgnoreCase), NoteCategory.Other);
    /// <summary>
    /// Unknown severity text falls back to Minor.
    /// </summary>
    public static NoteSeverity ParseSeverity(string s) =>
        Severities.FirstOrDefault(v => string.Equals(Label(v), s, StringComparison.OrdinalIgnoreCase), NoteSeverity.Minor);

    /// <summary>
    /// The human reference for a note - its number, span and where on the picture - as shown on a note's card
    /// and offered when citing one back in chat. Empty when there is nothing to say.
    /// </summary>
    public static string Reference(ReviewNote n)
    {
        var parts = new List<string>();
        if (n.NumberLabel.Length > 0) parts.Add(n.NumberLabel);
        if (n.IsRange) parts.Add("to " + Tc(n.OutFrame!.Value, n.Fps));
        // The pin is stored as a fraction of the picture and shown as a whole percent: 0.25 reads
        // "25%". Math.Round uses banker's rounding, so 0.125 shows as "12%".
        if (n.HasPin) parts.Add("annotation " + Math.Round(n.X!.Value * 100).ToString(Inv) + "%, "
            + Math.Round(n.Y!.Value * 100).ToString(Inv) + "%");
        return string.Join("; ", parts);
    }

    /// <summary>The number label for a note - 1-based, the way it is shown on every card. Empty for no number.</summary>
    public static string NumberLabel(int number) => number <= 0 ? "" : "R-" + number.ToString("000", Inv);

    /// <summary>
    /// Normalises a point on the frame - where the annotation goes - to the picture (0-1). Null when missing.
    /// </summary>
    public static (double X, double Y)? NormalisePin(double x, double y)
    {
        if (double.IsNaN(x) || double.IsNaN(y) || double.IsInfinity(x) || double.IsInfinity(y))
            return null;
        // Out-of-range points are pulled onto the picture edge rather than rejected. Only
        // non-numbers are refused.
        return (Math.Clamp(x, 0, 1), Math.Clamp(y, 0, 1));
    }

    /// <summary>Parses timecode text - digits separated by spaces, dots, colons or semicolons, or just digits, most significant group first - to a frame number.</summary>
    public static bool TryParseTc(string text, int fps, out long frame)
    {
        frame = 0;
        if (string.IsNullOrWhiteSpace(text) || fps < 1) return false;
        var digits = new StringBuilder();
        foreach (var c in text)
        {
            // Separators are ignored entirely, so only the digit count decides which group each
            // digit falls in.
            if (c is >= '0' and <= '9') digits.Append(c);
            else if (c is not (' ' or '.' or ':' or ';')) return false;
        }
        // Groups fill from the right. At 25 fps, "1:00:00:00" becomes "01000000", which is frame
        // 90000, and "1234" is 00:00:12:34.
        if (digits.Length == 0 || digits.Length > 8) return false;
        var tc = digits.ToString().PadLeft(8, '0');
        var hh = long.Parse(tc[..2], Inv);
        var mm = long.Parse(tc.Substring(2, 2), Inv);
        var ss = long.Parse(tc.Substring(4, 2), Inv);
        var ff = long.Parse(tc.Substring(6), Inv);
        // Hours are not bounded; two digits allow up to 99. Frames must be below fps, so 25 is
        // refused at 25 fps.
        if (mm >= 60 || ss >= 60 || ff >= fps) return false;
        frame = ((hh * 3600 + mm * 60 + ss) * fps) + ff;
        return true;
    }

    /// <summary>
    /// The note-position rule every client enforces against the open asset: a note's start needs a real
    /// frame - not before the first, and inside it when the duration is known - and, for a span, its end
    /// after the start and inside it too. totalFrames 0 means the duration is not known yet. Returns true when
    /// the position is good; false when not, with the reason worded so it reads straight back in a message.
    /// </summary>
    public static bool CheckPosition(long frame, long? outFrame, long totalFrames, out string reason)
    {
        reason = "";
        if (frame < 0) { reason = "the start is before the first frame"; return false; }
        if (totalFrames > 0 && frame >= totalFrames) { reason = "the start is after the last frame"; return false; }
        // Without an end, the note sits on a single frame and only the start is checked.
        if (outFrame is { } end)
        {
            // An end equal to the start is refused. A one-frame note leaves the end empty instead.
            if (end <= frame) { reason = "the end must be after the start (leave it empty for a note at one frame)"; return false; }
            if (totalFrames > 0 && end >= totalFrames) { reason = "the end is after the last frame"; return false; }
        }
        return true;
    }

    /// <summary>Zero-based frame to EBU timecode HH:MM:SS:FF, non-drop.</summary>
    public static string Tc(long frame, int fps)
    {
        // Negative frames and an fps below 1 are clamped so the result is always printable.
        if (frame < 0) frame = 0;
        if (fps < 1) fps = 1;
        // At 25 fps, frame 90001 is 3600 seconds plus 1, giving 01:00:00:01. Past 99 hours the
        // hour field simply grows wider.
        var totalSeconds = frame / fps;
        return string.Format(Inv, "{0:00}:{1:00}:{2:00}:{3:00}",
            totalSeconds / 3600, totalSeconds % 3600 / 60, totalSeconds % 60, frame % fps);
    }

    /// <summary>The notes in the order of the programme - by frame, then by when each was raised, so two on the same frame keep a stable number.</summary>
    public static IReadOnlyList<ReviewNote> InOrder(IEnumerable<ReviewNote> notes) =>
        notes.OrderBy(n => n.Frame).ThenBy(n => n.CreatedUtc).ToList();

    /// <summary>A one-line count, e.g. "3 review notes: 1 Critical, 2 Major.", for a status line.</summary>
    public static string Summary(IReadOnlyCollection<ReviewNote> notes)
    {
        if (notes.Count == 0) return "No review notes.";
        // Groups are ordered by descending enum value, and only severities that are present are
        // listed.
        var counts = notes.GroupBy(n => n.Severity).OrderByDescending(g => g.Key)
            .Select(g => $"{g.Count()} {Label(g.Key)}");
        return $"{notes.Count} review note{(notes.Count == 1 ? "" : "s")}: {string.Join(", ", counts)}.";
    }

    /// <summary>CSV, one row per note in programme order, with a timecode and frame column on every row.</summary>
    public static string ToCsv(IEnumerable<ReviewNote> notes, string title)
    {
        var sb = new StringBuilder();
        // CRLF row endings are used throughout, including after the header.
        sb.Append("Package,Timecode,Frame,Reel,Reel Timecode,Category,Severity,Note,Author,Created (UTC),Edited (UTC),"
            + "Number,Out Timecode,Annotation X,Annotation Y,Status,Status Reason,Verified By,Assigned To,Replies\r\n");
        foreach (var n in InOrder(notes))
            sb.Append(string.Join(",",
                Q(title), Q(n.Timecode), n.Frame.ToString(Inv), n.Reel.ToString(Inv), Q(n.ReelTimecode),
                Q(Label(n.Category)), Q(Label(n.Severity)), Q(n.Text), Q(n.Author),
                Q(n.CreatedUtc.ToString("yyyy-MM-dd HH:mm", Inv)), Q(n.EditedUtc?.ToString("yyyy-MM-dd HH:mm", Inv) ?? ""),
                Q(n.NumberLabel), Q(n.IsRange ? Tc(n.OutFrame!.Value, n.Fps) : ""),
                Q(n.HasPin ? n.X!.Value.ToString("0.###", Inv) : ""), Q(n.HasPin ? n.Y!.Value.ToString("0.###", Inv) : ""),
                Q(Label(n.Status)), Q(n.StatusReason),
                Q(n.IsVerified ? n.VerifiedBy : ""), Q(n.AssigneeName),
                Q(string.Join(" | ", n.Replies.Select(r => (r.Author.Length > 0 ? r.Author + ": " : "") + r.Text)))) + "\r\n");
        return sb.ToString();
    }

    /// <summary>
    /// Every field is quoted and embedded quotes are doubled, so commas and line breaks in the text
    /// stay inside one cell. Null becomes an empty cell.
    /// </summary>
    private static string Q(string? s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";

    /// <summary>The marker colour a severity gets on the Resolve timeline.</summary>
    public static string ResolveColor(NoteSeverity s) => s switch
    {
        NoteSeverity.Critical => "ResolveColorRed",
        NoteSeverity.Major => "ResolveColorPink",
        NoteSeverity.Minor => "ResolveColorYellow",
        _ => "ResolveColorBlue",
    };

    /// <summary>
    /// A DaVinci Resolve marker list (Timeline &gt; Timeline Markers &gt; Import) - an EDL with one event per note,
    /// each followed by a line with the marker's colour, text and duration. fps is the reel's own speed - the
    /// timecode has to tick frames the way the picture does.
    /// </summary>
    public static string ToResolveEdl(IEnumerable<ReviewNote> notes, string title, int fps, long startFrame = 0)
    {
        // A missing or invalid speed falls back to 24 rather than dividing by zero in Tc.
        if (fps < 1) fps = 24;
        var sb = new StringBuilder();
        sb.Append("TITLE: ").Append(OneLine(title).Length > 0 ? OneLine(title) : "Review notes").Append("\r\n");
        sb.Append("FCM: NON-DROP FRAME\r\n\r\n");
        // Events are numbered in programme order from 001. This count is separate from each note's
        // own number label.
        var n = 0;
        foreach (var note in InOrder(notes))
        {
            n++;
            // The span includes both ends: start 100 and end 110 give 11 frames.
            var durationFrames = note.IsRange ? note.OutFrame!.Value - note.Frame + 1 : 1;
            // startFrame shifts notes from asset-relative frames onto the timeline's start.
            var inFrame = startFrame + note.Frame;
            // The EDL out point is exclusive, so it lands one frame past the note's last frame.
            var outFrame = inFrame + durationFrames;
            var eventNum = n.ToString("000", Inv);
            sb.Append(eventNum).Append("  001      V     C        ")
                .Append(Tc(inFrame, fps)).Append(' ').Append(Tc(outFrame, fps)).Append(' ')
                .Append(Tc(inFrame, fps)).Append(' ').Append(Tc(outFrame, fps)).Append("  \r\n");
            var noteLine = (note.NumberLabel.Length > 0 ? note.NumberLabel + " " : "") + "[" + Label(note.Severity) + "] " + Label(note.Category) + ": " + OneLine(note.Text);
            sb.Append(" |C:").Append(ResolveColor(note.Severity)).Append(" |M:").Append(noteLine)
                .Append(" |D:").Append(durationFrames.ToString(Inv)).Append("\r\n\r\n");
        }
        return sb.ToString();
    }

    /// <summary>One line, no characters that end or split a Resolve line.</summary>
    internal static string OneLine(string s) =>
        string.Join(' ', (s ?? "").Replace('|', '/')
            .Split(new[] { '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim()).Where(x => x.Length > 0));
}
