using System.Text.Json;

namespace SelreRa.Core.Library;

/// <summary>One file's rank within its equivalence group.</summary>
public sealed record RankedMember(
    RankFile File,
    int Rank,
    bool Recommended,
    bool Tie,
    bool Native,
    bool LikelyProxy,
    int? Tier,
    string CodecClass,
    MemberExplanation Explanation)
{
    /// <summary>Serialised explanation.</summary>
    public string ExplanationJson => JsonSerializer.Serialize(Explanation, LibraryRanking.Json);
}

/// <summary>Ranked members of one group and the group's summary figures.</summary>
public sealed record GroupResult(
    IReadOnlyList<RankedMember> Members,
    string StrongestKind,
    string Completeness,
    long ReclaimableBytes,
    int PairCount,
    int PossiblePairs);
