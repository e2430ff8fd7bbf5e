namespace SelreRa.Core.Audio;

/// <summary>
/// An <b>absolute</b>, citable Leq(M) ceiling the DCP must not exceed: a level limit, not a match
/// target.
/// </summary>
public sealed record LeqMLimit(double MaxDb, string Body, string Applies, string Citation);
