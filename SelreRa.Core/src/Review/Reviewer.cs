namespace SelreRa.Core.Review;

/// <summary>
/// Who is working the picture - recorded on every note and on what they verify. This is the small working
/// form of a reviewer the client carries.
/// </summary>
public sealed class Reviewer
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>Editor, Producer, Online editor, Director, Dailies producer, Colourist... the editorial kind - not the app role.</summary>
    public string Role { get; set; } = "";
    public string Company { get; set; } = "";
    public string Email { get; set; } = "";

    /// <summary>The letters that sign a note. Empty: the first letters of the name.</summary>
    public string Initials { get; set; } = "";

    /// <summary>
    /// Every new reviewer can approve unless this is turned off.
    /// </summary>
    public bool CanApprove { get; set; } = true;
    public bool Archived { get; set; }
    public DateTime? ArchivedUtc { get; set; }

    /// <summary>First letters of name parts, the way a marker signs a line - and what to fall back on when no initials are set.</summary>
    public static string InitialsOf(string name)
    {
        // A null separator splits on any whitespace, and repeated spaces leave no empty parts.
        var parts = (name ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // A single name gives up to two letters, so "ana" gives "AN". Two or more parts give the
        // first letter of the first part and of the last, so "Sam Lee Park" gives "SP".
        return parts.Length == 0 ? "" : parts.Length == 1
            ? parts[0][..Math.Min(2, parts[0].Length)].ToUpperInvariant()
            : (parts[0][0].ToString() + parts[^1][0]).ToUpperInvariant();
    }

    /// <summary>One line for a dropdown or a signature - what a review note is signed with.</summary>
    public string Display => string.Join(", ", new[] { Name, Role, Company }.Where(x => x.Length > 0));
}
