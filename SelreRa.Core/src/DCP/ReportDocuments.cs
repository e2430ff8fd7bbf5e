/*
 * Data-only records for the report: one describes a document's signature, signer and certificates
 * and whether it could be read; the other describes a certificate's role, names, validity window,
 * serial and thumbprint.
 */
namespace SelreRa.Core.DCP;

public sealed record SignedDocument(
    string FileName,
    string Kind,
    string? Id,
    bool Signed,
    string? SignerSubject,
    string? SignerIssuer,
    string? SignerSerial,
    string? SignatureMethod,
    IReadOnlyList<string> Certificates,
    bool Readable);

public sealed record ReportCertificate(
    string Role,
    string? Organization,
    string? Unit,
    string? CommonName,
    string? DnQualifier,
    string? IssuerCommonName,
    DateTime NotBeforeUtc,
    DateTime NotAfterUtc,
    string Serial,
    string Sha1Thumbprint,
    string Key,
    string? SignatureAlgorithm);
