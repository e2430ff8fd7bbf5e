using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SelreRa.Core.DCP;

/// <summary>The strength of a KDM's content-signer link to a package.</summary>
public enum KdmSignerLinkKind
{
    /// <summary>The KDM names the certificate that signed the composition.</summary>
    MatchesSigner,

    /// <summary>The KDM names a certificate of the signing chain, with a reservation about it.</summary>
    MatchesWithReservation,

    /// <summary>The KDM names a certificate that is not in the package's signing chain.</summary>
    NoMatch,

    /// <summary>The KDM carries no ContentAuthenticator.</summary>
    NotStated,

    /// <summary>The package's CPL carries no certificate; it cannot be matched.</summary>
    CompositionNotSigned,

    /// <summary>The KDM's ContentAuthenticator is not a certificate thumbprint.</summary>
    Unreadable,

    /// <summary>An Interop composition; a DCI player may refuse the pair either way.</summary>
    Interop,
    Matches = MatchesSigner,
    NotSigned = CompositionNotSigned,
}

/// <summary>
/// A KDM's bound-package link, reduced to a sentence.
/// </summary>
/// <param name="Kind">The link's strength.</param>
/// <param name="Text">The sentence, plain and self-contained for the report and the tooltip.</param>
public sealed record KdmSignerLink(KdmSignerLinkKind Kind, string Text)
{
    /// <summary>The report class the sentence gets: verified, advisory, or mismatch.</summary>
    public string ReportClass => Kind switch
    {
        KdmSignerLinkKind.MatchesSigner => "verified",
        KdmSignerLinkKind.MatchesWithReservation
            or KdmSignerLinkKind.Interop
            or KdmSignerLinkKind.Unreadable => "advisory",
        KdmSignerLinkKind.NoMatch or KdmSignerLinkKind.CompositionNotSigned => "mismatch",
        _ => "",
    };
}

/// <summary>
/// The KDM ↔ content-signer link: the KDM's <c>ContentAuthenticator</c> names the
/// SHA-1 thumbprint of a certificate of the composition's signing chain. Two
/// thumbprint shapes are computed and compared against: SHA-1 over the certificate
/// element as written, and over its content bytes.
/// </summary>
public static class KdmSignerLinks
{
    /// <summary>
    /// The two SHA-1 thumbprints a certificate may be identified by: over its
    /// element bytes, and over its content bytes. Null when the bytes are not a
    /// DER certificate.
    /// </summary>
    public static (string FullB64, string DerB64)? CertificateThumbprints(byte[] certificateDer)
    {
        try
        {
            // The outer SEQUENCE is the Certificate; the first element inside it is the
            // to-be-signed certificate, whose full encoding and content bytes are the two hashed
            // shapes.
            var c = new AsnReader(certificateDer, AsnEncodingRules.DER, default).ReadSequence();
            var element = c.PeekEncodedValue();
            var content = c.PeekContentBytes();
            return (Convert.ToBase64String(SHA1.HashData(element.Span)),
                Convert.ToBase64String(SHA1.HashData(content.Span)));
        }
        catch (Exception)
        {
            return null; // Not a readable certificate.
        }
    }

    /// <summary>The DCI roles a certificate's common name states, in order.</summary>
    /// <remarks>
    /// The roles are the space-separated tokens ahead of the first dot; a name
    /// without such a prefix maps to none.
    /// </remarks>
    public static IReadOnlyList<string> RolesOf(string? commonName)
    {
        var cn = commonName ?? "";
        // A dot at index 0, or no dot at all, gives no roles.
        var dot = cn.IndexOf('.');
        return dot <= 0
            ? Array.Empty<string>()
            : cn[..dot].Split(' ', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// A loaded KDM's link to the opened package; null when no package or KDM is
    /// given, the package has no CPL id, or no loaded KDM targets its CPL.
    /// </summary>
    public static KdmSignerLink? ForOpenPackage(
        string? folder, DcpMetadata? meta, IReadOnlyList<LoadedKdm>? loaded)
    {
        if (meta == null || loaded == null || loaded.Count == 0 || string.IsNullOrWhiteSpace(folder))
            return null;
        var cplId = Id(meta.CplId);
        if (cplId.Length == 0)
            return null;
        // When several loaded KDMs target the same CPL, the one loaded last wins.
        var kdm = loaded.LastOrDefault(k => string.Equals(Id(k.CplId), cplId,
            StringComparison.OrdinalIgnoreCase));
        if (kdm == null)
            return null;

        // The package CPL's embedded signing chain.
        IReadOnlyList<string>? certs = null;
        try
        {
            foreach (var entry in DcpXmlParser.ParseAssetMap(folder).Item1)
            {
                var doc = DcpXmlParser.ReadSignedDocument(entry);
                // Only the CPL whose id matches the KDM is used, so other CPLs in the same asset
                // map are not taken.
                if (doc.Kind == "CPL" && string.Equals(Id(doc.Id), cplId,
                    StringComparison.OrdinalIgnoreCase))
                {
                    certs = doc.Certificates;
                    break;
                }
            }
        }
        catch (Exception)
        {
            // A package that will not read yields no certificate chain.
        }

        // When the package cannot be read, certs stays null and Evaluate reports it as not signed.
        return Evaluate(kdm.ContentAuthenticator, certs,
            string.Equals(meta.PackageType, "Interop", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The link the KDM's ContentAuthenticator makes to a package whose CPL certificate
    /// chain is given (base64 certificates).
    /// </summary>
    /// <param name="interop">
    /// Interop packages: a DCI-profile player may refuse the pair regardless of the
    /// match, so the link is reported advisory rather than confirmed.
    /// </param>
    public static KdmSignerLink Evaluate(
        string? contentAuthenticator, IReadOnlyList<string>? cplCertificatesBase64, bool interop)
    {
        var want = (contentAuthenticator ?? "").Trim();
        if (want.Length == 0)
            return new KdmSignerLink(KdmSignerLinkKind.NotStated,
                "This KDM does not name the content's signer (it has no ContentAuthenticator), " +
                "so it does not tie itself to this composition's signature.");

        byte[] wantBytes;
        try
        {
            wantBytes = Convert.FromBase64String(want);
        }
        catch (FormatException)
        {
            wantBytes = [];
        }
        // A SHA-1 thumbprint is 20 bytes, which is 28 base64 characters; bad base64 lands here too
        // because it was turned into an empty array.
        if (wantBytes.Length != 20)
            return new KdmSignerLink(KdmSignerLinkKind.Unreadable,
                "This KDM's ContentAuthenticator is not a certificate thumbprint (20 bytes, base64), " +
                "so it could not be compared with the composition's signer.");

        // Interop is checked only after the thumbprint has been found readable, so a malformed
        // value is reported as Unreadable even on Interop packages.
        if (interop)
            return new KdmSignerLink(KdmSignerLinkKind.Interop,
                "This KDM names a content signer (ContentAuthenticator), and the composition is Interop. " +
                "A DCI-compliant player may refuse the pair; KDMs for Interop content are normally " +
                "issued without it.");

        var certs = new List<(X509Certificate2 cert, string full, string der)>();
        foreach (var b64 in cplCertificatesBase64 ?? Array.Empty<string>())
        {
            try
            {
                // Whitespace and line breaks inside the base64 text are dropped first.
                var der = Convert.FromBase64String(new string(b64.Where(c => !char.IsWhiteSpace(c)).ToArray()));
                // Certificates whose thumbprints cannot be computed are skipped before loading, so
                // every candidate has both thumbprint strings.
                if (CertificateThumbprints(der) is var (full, deriv))
                    certs.Add((X509CertificateLoader.LoadCertificate(der), full, deriv));
            }
            catch (Exception)
            {
                // An unusable certificate element is simply not among the candidates.
            }
        }
        try
        {
            // Judge reads the loaded certificates, so they are disposed only after it returns,
            // including when it throws.
            return Judge(certs, wantBytes);
        }
        finally
        {
            foreach (var (cert, _, _) in certs)
                cert.Dispose();
        }
    }

    private static KdmSignerLink Judge(
        List<(X509Certificate2 cert, string full, string der)> certs, byte[] want)
    {
        if (certs.Count == 0)
            return new KdmSignerLink(KdmSignerLinkKind.CompositionNotSigned,
                "This KDM names a content signer (ContentAuthenticator), but the composition carries no " +
                "signer certificate to compare it with. A DCI-compliant player would refuse to play the " +
                "composition with this KDM.");

        // The decoded bytes are re-encoded so that the comparison uses canonical base64 text and
        // not the KDM's own formatting.
        var wantB64 = Convert.ToBase64String(want);
        var hit = certs.FirstOrDefault(c => c.full == wantB64 || c.der == wantB64);
        if (hit.cert == null)
            return new KdmSignerLink(KdmSignerLinkKind.NoMatch,
                "This KDM names a content signer that is not in this composition's signing chain " +
                $"(its ContentAuthenticator matches none of the {certs.Count} certificate" +
                $"{(certs.Count == 1 ? "" : "s")}). A DCI-compliant player would refuse to play the " +
                "composition with this KDM. The KDM was probably issued against another signing of the " +
                "package.");

        // The match is an issuer when another chain certificate names it as issuer; a self-signed
        // certificate is excluded by the subject check.
        var issuing = certs.Any(o => o.cert != hit.cert &&
                                     o.cert.Issuer == hit.cert.Subject &&
                                     o.cert.Subject != hit.cert.Subject);
        var name = hit.cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
        var roles = RolesOf(name);
        // Only a name whose single role token is CS counts as the signer; for example "CS SM.x"
        // gives two roles and fails.
        var signerRole = roles.Count == 1 && roles[0] == "CS";

        if (!issuing && signerRole)
            return new KdmSignerLink(KdmSignerLinkKind.MatchesSigner,
                $"This KDM names the certificate that signed this composition " +
                $"(ContentAuthenticator matches the signer, \"{name}\").");

        var reasons = new List<string>();
        if (issuing)
            reasons.Add("it is an issuing certificate of the chain, not the signer itself");
        if (!signerRole)
            reasons.Add(roles.Count == 0
                ? "its name states no role"
                : $"its roles are {string.Join(" ", roles)}, not Content Signer (CS) alone");
        return new KdmSignerLink(KdmSignerLinkKind.MatchesWithReservation,
            $"This KDM names a certificate of this composition's signing chain (\"{name}\"), but " +
            $"{string.Join(" and ", reasons)}. The DCI specification expects the named certificate to be " +
            "the signer, with the Content Signer role only; some players may refuse the pair.");
    }

    // Asset ids compare with or without their urn:uuid: prefix.
    internal static string Id(string? id) =>
        (id ?? "").StartsWith("urn:uuid:", StringComparison.OrdinalIgnoreCase)
            ? id![9..].Trim()
            : (id ?? "").Trim();
}
