/*
 * Declares a positional record of metadata values in which most text fields are typed
 * UntrustedText, while DurationDisplay and PackageType stay plain strings.
 */
namespace SelreRa.Core.Agent.Dto
{
    /// <summary>
    /// Being a sealed record, it compares by value across every field, and its parameters become
    /// init-only properties, so changed copies come from a with expression.
    /// </summary>
    public sealed record MetadataDto(
        int DtoVersion,
        UntrustedText Path,
        int CplIndex,
        int CplCount,
        UntrustedText CplId,
        UntrustedText Title,
        UntrustedText ContentTitleText,
        UntrustedText ContentKind,
        UntrustedText EditRate,
        double Fps,
        double DurationMs,
        string DurationDisplay,
        UntrustedText PictureFormat,
        UntrustedText AudioFormat,
        UntrustedText TimedTextSummary,
        bool Encrypted,
        int EncryptedKeyIdCount,
        string PackageType,
        int ReelCount,
        UntrustedText Issuer,
        UntrustedText Creator,
        UntrustedText IssueDate,
        long PackageSizeBytes,
        int FileCount);
}
