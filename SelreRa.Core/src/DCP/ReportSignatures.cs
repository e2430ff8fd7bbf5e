using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SelreRa.Core.DCP;

namespace SelreRa.Core.DCP
{
    /// <summary>
    /// The Signatures &amp; Certificates section for a verification report: each signed file in
    /// the package, and the signer's certificate chain, read straight from those files.
    ///
    /// What it can and <em>cannot</em> say is the whole point of this class, so:
    ///
    /// A signed file carries its signature with the certificates it is signed by. Those are here.
    /// The trust anchor is not: the file does not say which certificate this package is supposed
    /// to be signed by, and SelreRa has no list of trusted signers. So this shows who signed
    /// what, and every reason to believe the signature is intact, and says nothing about whether
    /// to trust the signer. Where that trust comes from is the KDM that was issued alongside it,
    /// and the KDM's own section states who it was issued to.
    ///
    /// None of the checks live here: the signature, the chain, the expiry, the key size and the
    /// algorithm are all checked by the run, and this makes no judgement of its own about any of
    /// them. Its job is to show what the package says.
    /// </summary>
    /// <param name="Documents">The signed files in the package, with the state of the signature on each.</param>
    /// <param name="Chain">The signer's certificates, signer first, then each issuer up to the root if there is one. From the first signed file.</param>
    /// <param name="OneChain">Whether every signed file was signed by the same signer, so there is one chain and not several.</param>
    /// <param name="Signatures">How the signatures came out.</param>
    /// <param name="Certificates">How the certificates came out, the same way.</param>
    public sealed record ReportSignatures(
        IReadOnlyList<SignedDocument> Documents,
        IReadOnlyList<ReportCertificate> Chain,
        bool OneChain,
        ReportCheckArea Signatures,
        ReportCheckArea Certificates)
    {
        /// <summary>The qualification to carry next to the section, stated once.</summary>
        public const string TrustStatement =
            "What these checks cover: that each signature is intact and its certificates are well "
            + "formed and chain to one another. SelreRa does not hold a list of trusted signers, "
            + "so it does not say who the signer is or whether to trust them; a cinema's trust in a "
            + "signer comes from the KDM, which can name the signer's certificate.";

        /// <summary>The number of errors and warnings from the signature and certificate checks against each document, by file name. A document with none here has none.</summary>
        public IReadOnlyDictionary<string, int> DocumentIssues { get; init; } = new Dictionary<string, int>();

        /// <summary>A note when the chain has fewer certificates than the recommended three. Said once, beside the table.</summary>
        public global::System.String? ChainLengthNote
        {
            get
            {
                var n = Chain.Count;
                // Only chains of one or two certificates get a note; an empty chain has nothing to
                // note, and three or more meet the recommendation.
                if (n < 1 || n > 2)
                    return null;
                return "The signing chain has " + Chain.Count + (Chain.Count == 1 ? " certificate" : " certificates")
                    + "; three (signer, intermediate, root) are recommended. A shorter chain is allowed, and this is a note, not a fault.";
            }
        }
        /// <summary>The state of the signature on one file, in words: signed and failing, signed, not signed, not readable.</summary>
        public global::System.String StateOf(SelreRa.Core.DCP.SignedDocument d)
        {
            // Readability is checked before signing, so a file that could not be read is never
            // described as unsigned.
            if (!d.Readable)
                return "Could not be read";
            if (!d.Signed)
                return "Not signed";
            // A count of zero is treated the same as no entry.
            if (DocumentIssues.TryGetValue(d.FileName, out var n) && n > 0)
                return "Signed; the check failed (under Findings)";
            return "Signed";
        }
        /// <summary>Reads the package for the section: its signed files, only the named CPL's when one is given, and those that could not be read. Null when the folder is missing or nothing was found.</summary>
        public static global::SelreRa.Core.DCP.ReportSignatures? For(global::SelreRa.Core.DCP.DcpCheckReport report, global::System.String? cplId)
        {
            // Null here and for an empty document list, so the section can be left out of the
            // report.
            if (string.IsNullOrWhiteSpace(report.FolderPath) || !Directory.Exists(report.FolderPath))
                return null;
            var (files, unreadable) = DcpXmlParser.ParseAssetMap(report.FolderPath);
            var all = files.Select(DcpXmlParser.ReadSignedDocument).ToList();
            // Unreadable files are added after the filter, so they are listed whether or not a CPL
            // is named, while readable ones are kept only when their id matches.
            var docs = (string.IsNullOrWhiteSpace(cplId) ? all : all.Where(d => string.Equals(d.Id, Strip(cplId), StringComparison.OrdinalIgnoreCase)).ToList())
                .Concat(unreadable.Select(DcpXmlParser.ReadSignedDocument)).ToList();
            return For(report, docs);
        }
        public static global::SelreRa.Core.DCP.ReportSignatures? For(global::SelreRa.Core.DCP.DcpCheckReport report, global::System.Collections.Generic.IReadOnlyList<SelreRa.Core.DCP.SignedDocument> docs)
        {
            if (docs.Count == 0)
                return null;
            // A file that claims to be signed but carries no certificates gives no chain and plays
            // no part in the one-signer test.
            var signed = docs.Where(d => d.Signed && d.Certificates.Count > 0).ToList();
            // One chain is supposed to sign the whole package, so the first signed file names it.
            var chain = signed.Count > 0 ? ReadChain(signed[0].Certificates) : new List<ReportCertificate>();
            // One chain is what the rule expects; differing signers are reported, not rejected: there is no signer list in the checker.
            var oneSigner = signed.Select(Thumbprint).Distinct(StringComparer.OrdinalIgnoreCase).Count() <= 1;
            // With nothing signed, both areas are marked, so they can say so rather than show an
            // empty pass.
            var none = signed.Count == 0;
            // Only errors and warnings of the two signature rules that name a file count against it.
            var issues = (report.Results ?? new List<DcpCheckResult>()).Where(
                    r => r.CategoryKey is "signatures" or "certificates"
                      && r.Severity is "error" or "warning" && !string.IsNullOrWhiteSpace(r.Asset))
                .GroupBy(r => Path.GetFileName(r.Asset!.Trim()), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
            return new ReportSignatures(docs, chain, oneSigner,
                ReportCheckArea.For(report, "signatures",    "Digital Signatures") with { NothingSigned = none },
                ReportCheckArea.For(report, "certificates", "Security Certificates") with { NothingSigned = none })
            {
                DocumentIssues = issues,
            };
        }

        /// <summary>Reads the certificates into a chain, signer first. The certificates inside a file need not be in the chain's order, so this orders by who issued whom, stopping at a self-signed one or a missing issuer, and puts the rest after so a malformed chain shows as much as it can rather than none of it.</summary>
        internal static List<ReportCertificate> ReadChain(IReadOnlyList<string> base64)
        {
            var certs = new List<X509Certificate2>();
            foreach (var b in base64)
            {
                // Each entry is base64 DER; one that fails to decode or load is dropped, so the
                // chain can come out shorter than the list given.
                try { certs.Add(X509CertificateLoader.LoadCertificate(Convert.FromBase64String(b))); }
                catch { /* a certificate that will not load is left out rather than failing the list */ }
            }
            if (certs.Count == 0)
                return new List<ReportCertificate>();

            // The leaf is the one that issued none of the others; failing that, the first.
            var first = certs.FirstOrDefault(c => !certs.Any(o => !ReferenceEquals(o, c) && o.Issuer == c.Subject && o.Subject != c.Subject))
                ?? certs[0];
            var ordered = new List<X509Certificate2> { first };
            while (ordered.Count < certs.Count)
            {
                var cur = ordered[^1];
                // A self-signed certificate ends the walk, since its issuer is itself and looking
                // further would find it again.
                if (cur.Subject == cur.Issuer) break;
                // Certificates already placed are skipped, so two certificates that name each
                // other as issuer cannot make the walk loop; the loop also stops once every
                // certificate is placed.
                var up = certs.FirstOrDefault(c => !ordered.Contains(c) && c.Subject == cur.Issuer);
                if (up is null) break;
                ordered.Add(up);
            }
            // Whatever the walk did not reach goes after it in file order, so a broken chain still
            // lists every certificate that loaded.
            ordered.AddRange(certs.Where(c => !ordered.Contains(c)));

            // Position decides the signer role, so the first entry is always called Signer, even a
            // lone self-signed one; after that, self-signed means Root and anything else
            // Intermediate.
            return ordered.Select((c, i) => Describe(c, i == 0 ? "Signer" : c.Subject == c.Issuer ? "Root" : "Intermediate")).ToList();
        }

        private static ReportCertificate Describe(X509Certificate2 c, string role)
        {
            string pk;
            // RSA and ECDSA keys show their size; any other key shows only its algorithm name, or
            // its OID where it has no name, or an empty string.
            if (c.GetRSAPublicKey() is { } rsa) pk = "RSA " + rsa.KeySize;
            else if (c.GetECDsaPublicKey() is { } ec) pk = "ECDSA " + ec.KeySize;
            else pk = c.PublicKey.Oid.FriendlyName ?? c.PublicKey.Oid.Value ?? "";
            return new ReportCertificate(
                role,
                SubjectField(c.SubjectName, "2.5.4.10") /* O  */,
                SubjectField(c.SubjectName, "2.5.4.11") /* OU */,
                SubjectField(c.SubjectName, "2.5.4.3")  /* CN */,
                SubjectField(c.SubjectName, "2.5.4.46") /* dnQualifier */,
                SubjectField(c.IssuerName, "2.5.4.3"),
                c.NotBefore.ToUniversalTime(),
                c.NotAfter.ToUniversalTime(),
                c.SerialNumber,
                c.Thumbprint,
                pk,
                c.SignatureAlgorithm.FriendlyName ?? c.SignatureAlgorithm.Value ?? "");
        }

        /// <summary>
        /// Ids are compared without the urn:uuid: prefix, so "urn:uuid:ab-12" and "ab-12" select
        /// the same CPL.
        /// </summary>
        private static string Strip(string id) => id.StartsWith("urn:uuid:", StringComparison.OrdinalIgnoreCase) ? id["urn:uuid:".Length..] : id;
        // The thumbprint of the certificate a file was signed with, by which files are compared for one signer.
        internal static string? Thumbprint(SignedDocument d) => ReadChain(d.Certificates).FirstOrDefault()?.Sha1Thumbprint;

        /// <summary>The value of the first relative name with the given OID in a subject or issuer name, read in reverse order.</summary>
        internal static string? SubjectField(X500DistinguishedName dn, string oid)
        {
            // Passing true reverses the order, so with more than one name of the same type, the
            // one written last in the name's text form is the one returned.
            foreach (var rdn in dn.EnumerateRelativeDistinguishedNames(true))
                if (rdn.GetSingleElementType().Value == oid)
                    return rdn.GetSingleElementValue();
            return null;
        }
    }


    /// <summary>
    /// A KDM found with the package, as its own XML describes it: the file, who it is for, which CPL, when it is valid, and the keys it carries.
    /// </summary>
    /// <param name="Keys">The type of each key ("key" where it names none) and its id, in the order the decrypt gave them.</param>
    public sealed record LoadedKdm(string FileName, string MessageId, string ContentTitle, string CplId, string NotValidBefore, string NotValidAfter, string Recipient, IReadOnlyList<(string KeyType, string KeyId)> Keys)
    {
        /// <summary>The content authenticator the KDM carries; empty where it was not set.</summary>
        public string ContentAuthenticator { get; init; } = "";

        /// <summary>From the file as parsed, with the keys from its decrypt.</summary>
        public static LoadedKdm From(KdmDocument doc, KdmDecryptResult result) => new(
            Path.GetFileName(doc.FilePath), doc.MessageId, doc.ContentTitleText,
            doc.CplId, doc.NotValidBefore, doc.NotValidAfter, doc.RecipientSubject,
            result.Keys.Select(k => (k.KeyType.Length > 0 ? k.KeyType : "key", k.KeyId)).ToList()) { ContentAuthenticator = doc.ContentAuthenticator };
    }
}
