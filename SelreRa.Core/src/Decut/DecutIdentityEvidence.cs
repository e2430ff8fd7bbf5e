namespace SelreRa.Core.Decut;

/// <summary>
/// Media-identity evidence for a clip pair: whether the UMID, timecode and creation time agree.
/// </summary>
public sealed record DecutIdentityEvidence(
    IdentityAgreement Umid,
    IdentityAgreement Timecode,
    IdentityAgreement CreationTime)
{
    /// <summary>
    /// One shared instance with all three agreements Unknown, for pairs whose identity was never
    /// checked.
    /// </summary>
    public static DecutIdentityEvidence Unknown { get; } =
        new(IdentityAgreement.Unknown, IdentityAgreement.Unknown, IdentityAgreement.Unknown);
}
