namespace SelreRa.Core.Decut;

/// <summary>
/// Who the cuts came from — a Decut judgement: the relation reached, the reasons behind it, and an
/// optional headline.
/// </summary>
public sealed record DecutVerdict(
    DecutRelation Relation,
    IReadOnlyList<string> Reasons,
    string? Headline = null);

/// <summary>The verdict as words — a label, a generic sentence, and a short phrase for tables,
/// digests, and badges.</summary>
public static class DecutVerdictWords
{
    /// <summary>
    /// Any relation other than Same, Related or Different, including values added to the enum
    /// later, falls through to the inconclusive wording here and in the two methods below.
    /// </summary>
    public static string Label(DecutRelation r) => r switch
    {
        DecutRelation.Same => "SAME",
        DecutRelation.Related => "RELATED",
        DecutRelation.Different => "DIFFERENT",
        _ => "INCONCLUSIVE",
    };

    /// <summary>
    /// The fallback sentence states outright that an inconclusive result is not a finding of
    /// difference, so it should not be shortened to imply one.
    /// </summary>
    public static string Generic(DecutRelation r) => r switch
    {
        DecutRelation.Same => "These are the same footage.",
        DecutRelation.Related => "These share footage but are not identical.",
        DecutRelation.Different => "These are different footage.",
        _ => "The evidence falls short of a verdict either way. This is not a finding that the " +
             "clips differ.",
    };

    /// <summary>
    /// These phrases are lower case and brief so they can sit inside table cells, digests and
    /// badges next to other text.
    /// </summary>
    public static string Short(DecutRelation r) => r switch
    {
        DecutRelation.Same => "same picture",
        DecutRelation.Related => "partly shared",
        DecutRelation.Different => "different",
        _ => "inconclusive",
    };
}

/// <summary>What the guard did about the conclusion.</summary>
public sealed record DecutEnforcement(int Demoted, int AudioSkipped, int SsimDemoted);

/// <summary>
/// How much of each clip is the same picture.
/// </summary>
public sealed record DecutCoverage(
    double OfShorter,
    double OfA,
    double OfB,
    long SharedFrames,
    long LongestRun,
    double LengthRatio);

/// <summary>The report together with its evidence, enforcement, and verdict.</summary>
public sealed record DecutAnalysis(
    DecutReport Report,
    DecutCoverage? Coverage,
    DecutGuardEvidence? Guard,
    DecutAudioEvidence? Audio,
    DecutIdentityEvidence? Identity,
    DecutEnforcement Enforcement,
    DecutVerdict Verdict);
