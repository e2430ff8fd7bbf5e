using System.Text.Json;

namespace SelreRa.Core.Library;

/// <summary>The ranking's serialisation settings: member explanations are written in the same
/// snake_case the library's rule documents use.</summary>
public static class LibraryRanking
{
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };
}
