using SelreRa.Core.Review;

namespace SelreRa.Core.DCP;

/// <summary>
/// One KDM, shaped for the report.
/// </summary>
/// <param name="ForThisComposition">This KDM decrypts the composition the report is for.</param>
/// <param name="KeysForPackage">
/// How many of the composition's keys it carries. Several KDMs can cover one composition by
/// carrying different key types: a content key for picture and one for sound. That is normal
/// and not a conflict.</param>
public sealed record ReportKdmRow(
    LoadedKdm               Kdm,
    bool                    ForThisComposition,
    int                     KeysForPackage,
    KdmValidity             AtValidation,
    string                  ValidityPhrase)
{
    /// <summary>
    /// The KDM authenticates to a SIGNER CERTIFICATE whose CHAIN runs through the LOADED
    /// COMPOSITION PLAYLIST's signer chain (SMPTE 430-3 §6). Only meaningful for a KDM this
    /// composition carried keys for; null otherwise and on a report without a signature block.
    /// </summary>
    public KdmSignerLink? SignerLink { get; init; }
}

/// <summary>
/// The KDM section: whether the package is encrypted at all, which of the loaded KDMs belong
/// to it, and what that means for the report.
///
/// A plain package has no KDM. So we say "Not encrypted" and stop, rather than render an
/// empty section that looks like a missing file.
/// </summary>
public sealed record ReportKdm(
    bool                        Encrypted,
    int                         KeysNeeded,
    IReadOnlyList<ReportKdmRow> Kdms,
    IReadOnlyList<string>       MissingKeyIds)
{
    /// <param name="signatures">
    /// The package's embedded signatures, so a KDM row can state whether its certificate chain
    /// runs through the composition playlist's. Null for a report without the block.
    /// </param>
    public static ReportKdm? For(
        DcpCheckReport                   report,
        DcpMetadata?                     meta,
        IReadOnlyList<LoadedKdm>?        loaded,
        ReportSignatures?                signatures = null)
    {
        // No report without metadata and a KDM list, so a caller can tell "not checked" apart from
        // "not encrypted".
        if (meta is null || loaded is null) return null;

        // A plain package gets an empty section with zero keys, which Summary turns into the "Not
        // encrypted" line.
        if (!meta.Encrypted)
            return new ReportKdm(false, 0,
                Array.Empty<ReportKdmRow>(), Array.Empty<string>());

        // Key ids are compared after Norm and without case, so "urn:uuid:AB12" and "ab12" count as
        // one key. Duplicates collapse, so KeysNeeded counts distinct ids.
        var need = (meta.KeyIds ?? Array.Empty<string>())
            .Select(id => Norm(id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // With no composition id, cpl is empty and no KDM can match by id. Rows then come only
        // from key overlap.
        var cpl = Norm(meta.CplId ?? "");
        // CompletedAt is relabelled as UTC, not converted, so validity is judged at the moment the
        // report was completed. Re-rendering an old report gives the same phrase.
        var evalTime = new DateTimeOffset(DateTime.SpecifyKind(report.CompletedAt, DateTimeKind.Utc));

        var rows = new List<ReportKdmRow>();
        var held = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var k in loaded)
        {
            // A KDM can be for this composition yet carry none of the needed keys, or the reverse.
            // Either makes it a row.
            bool forThis = cpl.Length > 0
                        && string.Equals(Norm(k.CplId), cpl, StringComparison.OrdinalIgnoreCase);
            int package = k.Keys.Count(x => need.Contains(Norm(x.KeyId)));

            if (!forThis && package == 0) continue; // a KDM for some other composition

            // Only needed keys are recorded as held, so keys for other compositions never reduce
            // the missing list.
            foreach (var x in k.Keys)
                if (need.Contains(Norm(x.KeyId))) held.Add(Norm(x.KeyId));

            var v = KdmValidityEval.Evaluate(k.NotValidBefore, k.NotValidAfter, evalTime, out var phrase);

            KdmSignerLink? link = null;
            // The signer link is evaluated only for a KDM addressed to this composition; every
            // other row keeps null.
            if (forThis && signatures is not null)
            {
                // Prefer the CPL signature whose id matches; otherwise fall back to the first CPL
                // document. If there is none, null certificates go to the evaluation.
                var cplDoc = signatures.Documents.FirstOrDefault(d =>
                    d.Kind == "CPL"
                    && string.Equals(Norm(d.Id ?? ""), cpl, StringComparison.OrdinalIgnoreCase))
                    ?? signatures.Documents.FirstOrDefault(d => d.Kind == "CPL");
                link = KdmSignerLinks.Evaluate(k.ContentAuthenticator, cplDoc?.Certificates,
                                               string.Equals(meta.PackageType, "Interop", StringComparison.OrdinalIgnoreCase));
            }

            rows.Add(new ReportKdmRow(k, forThis, package, v, phrase) { SignerLink = link });
        }

        // Sorted without case so the missing list reads the same on every render.
        var missing = need.Where(id => !held.Contains(id)).OrderBy(id => id,
                                                                   StringComparer.OrdinalIgnoreCase)
                          .ToList();

        return new ReportKdm(true, need.Count, rows, missing);
    }

    /// <summary>
    /// A one-line statement of where the keys stand, for the section head.
    /// </summary>
    public string Summary
    {
        get
        {
            if (!Encrypted) return "Not encrypted: no KDM is needed to play it.";

            // An empty list means no loaded KDM matched by composition id or by any needed key.
            if (Kdms.Count == 0)
                return "Encrypted, and no KDM for this composition was loaded when the report was "
                     + "made: its picture and sound could not be decrypted for review in SelreRa.";

            // Held is derived, not counted: 4 keys needed with 1 missing gives "3 of 4".
            var held = KeysNeeded - MissingKeyIds.Count;
            return $"Encrypted. {held} of {KeysNeeded} content {(KeysNeeded == 1 ? "key" : "keys")} "
                 + $"it needs {(held == 1 ? "was" : "were")} loaded from {Kdms.Count} "
                 + $"KDM{(Kdms.Count == 1 ? "" : "s")}"
                 + (MissingKeyIds.Count == 0 ? "." : $"; {MissingKeyIds.Count} missing (listed below).");
        }
    }

    /// <summary>
    /// Strips a leading "urn:uuid:" of any case (9 characters), then trims. "urn:uuid:ab12 "
    /// becomes "ab12". Whitespace before the prefix stops it from being stripped.
    /// </summary>
    internal static string Norm(string id) =>
        (id.StartsWith("urn:uuid:", StringComparison.OrdinalIgnoreCase) ? id[9..] : id).Trim();
}
