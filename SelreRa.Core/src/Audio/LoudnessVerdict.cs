namespace SelreRa.Core.Audio;

/// <summary>
/// Where a measured programme sits against a <see cref="LoudnessStandard"/>.
///
/// <para>Exactly one state per verdict, with the badge, headline, delta, citation and tip
/// shown for it.</para>
/// </summary>
public sealed record LoudnessVerdict(
    LeqMVerdictState State,
    string Badge,
    string Headline,
    string Delta,
    string Cite,
    string Tip,
    LoudnessStandard Standard);
