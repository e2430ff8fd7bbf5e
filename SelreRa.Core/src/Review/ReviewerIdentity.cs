using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelreRa.Core.Review;

/// <summary>Who is doing the review.</summary>
public sealed record ReviewerIdentity(
    string Id, string Name, string Role, string Company, string Email, string Initials, bool OnRoster)
{
    /// <summary>A blank identity; <see cref="IsSet"/> is false until a name is given.</summary>
    public static readonly ReviewerIdentity None = new("", "", "", "", "", "", false);
    /// <summary>
    /// Only the name decides whether an identity is set; an Id alone does not count.
    /// </summary>
    public bool IsSet => Name.Length > 0;
}
