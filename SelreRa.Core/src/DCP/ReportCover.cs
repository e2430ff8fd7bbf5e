namespace SelreRa.Core.DCP;

/// <summary>
/// The letter on the report's cover side.  Every field is optional.
/// </summary>
public sealed record ReportCover(
    string? ToName,
    string? ToCompany,
    string? FromName,
    string? FromRole,
    string? FromCompany,
    string? FromEmail,
    string? Message,
    // Raw image bytes plus their MIME type.
    byte[]? Logo = null,
    string LogoMime = "image/png");
