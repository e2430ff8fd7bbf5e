namespace SelreRa.Core.DCP;

/// <summary>Worst finding tone class for one validator check, in increasing severity.</summary>
public enum FindingTone { None, Info, Warning, Error }

/// <summary>Glyph/emphasis for one validator row: an error is red, a warning amber, info blue;
/// skipped/orphan neutral; otherwise a pass.</summary>
public enum CheckRowOutcome { Pass, Warning, Info, Error, Skipped, Orphan }

/// <summary>How the validator orders a checks group: the binary's check-execution order (object data → signature
/// → content/compliance → per-format) — NOT alphabetical. A check fires per item, so
/// "once for each track file a CPL uses" means it follows the CPL check.</summary>
public static class CheckRunOrder
{
    /// <summary>Position in the expected run order (0 first). Unknown checks sort last.</summary>
    public static int IndexOf(string checkName) =>
        _index.TryGetValue(checkName, out var i) ? i : int.MaxValue;

    /// <summary>Where each executable check fires, by its name prefix; "once for the package" for package-level
    /// checks. Accurate to the item's cardinality (one per package / one per file / one per certificate).</summary>
    public static string RepeatUnit(string checkName)
    {
        // A null name falls through every prefix test to the generic wording.
        var n = checkName ?? "";
        // Tests run top to bottom and the first match wins. The specific "check_assets_*" prefixes
        // must come before the shorter "check_am_", "check_pkl_" and "check_cpl_" families, and
        // "check_link_ov_asset" before the package-level rule.
        if (Has(n, "check_assets_am_"))                         return "once for each file the ASSETMAP lists";
        if (Has(n, "check_assets_pkl_"))                        return "once for each file the packing list (PKL) lists";
        if (Has(n, "check_assets_cpl_"))                        return "once for each track file a composition (CPL) uses";
        // Certificate checks fire per certificate, so "check_xml_certif_" is listed here.
        // Otherwise it would fall through to the generic wording.
        if (Has(n, "certif_", "check_certif_", "check_xml_certif_"))
            return "once for each certificate in each signed document";
        if (Has(n, "check_sign_", "check_document_"))           return "once for each signed document (PKL and CPL)";
        if (Has(n, "check_link_ov_asset"))                      return "once for each track file a composition (CPL) uses";
        if (Has(n, "check_dcp_", "check_link_ov_coherence"))   return "once for the package";
        if (Has(n, "check_vol_"))                               return "once for each VOLINDEX";
        if (Has(n, "check_am_"))                                return "once for each ASSETMAP";
        if (Has(n, "check_pkl_"))                               return "once for each packing list (PKL)";
        if (Has(n, "check_cpl_", "check_dcnc_"))                return "once for each composition (CPL)";
        if (Has(n, "check_picture_", "check_sound_", "check_atmos_", "check_subtitle_"))
            return "once for each track it applies to";
        return "once for each item it applies to";
    }

    /// <summary>
    /// Prefix match is ordinal and case-sensitive. Returns false when no prefixes are given.
    /// </summary>
    internal static bool Has(string n, params string[] ps) => ps.Any(p => n.StartsWith(p, StringComparison.Ordinal));

    /// <summary>Validator check names (from known_checks.json) in engine execution order — the order a
    /// validation report groups them; an unlisted check sorts after them, alphabetically.</summary>
    public static IReadOnlyList<string> Names { get; } = new[]
    {
        // package / object data
        "check_dcp_empty_dir", "check_dcp_foreign_files", "check_dcp_hidden_files",
        "check_dcp_multiple_am_or_vol", "check_dcp_signed", "check_link_ov_coherence",
        "check_link_ov_asset", "check_vol_name", "check_vol_xml",
        "check_am_empty_text_fields", "check_am_name", "check_am_volume_count", "check_am_xml",
        "check_assets_am_offset", "check_assets_am_path", "check_assets_am_size",
        "check_assets_am_uuid", "check_assets_am_volindex_one",
        "check_pkl_empty_text_fields", "check_pkl_issuedate", "check_pkl_xml",
        "check_assets_pkl_hash", "check_assets_pkl_referenced_by_assetamp", "check_assets_pkl_size",
        "check_cpl_contenttitle_annotationtext_match", "check_cpl_contenttitle_pklannotationtext_match",
        "check_cpl_empty_text_fields", "check_cpl_id_rfc4122", "check_cpl_issuedate",
        "check_cpl_reel_coherence", "check_cpl_reel_duration", "check_cpl_reel_duration_picture_aux",
        "check_cpl_reel_duration_picture_sound", "check_cpl_reel_duration_picture_subtitles",
        "check_cpl_reels_cut", "check_cpl_reels_timed_text_coherence", "check_cpl_referenced_by_pkl",
        "check_cpl_xml",
        "check_assets_cpl_cut", "check_assets_cpl_filename_uuid", "check_assets_cpl_hash",
        "check_assets_cpl_labels", "check_assets_cpl_labels_schema", "check_assets_cpl_metadata",
        "check_assets_cpl_missing_from_multi_cpl", "check_assets_cpl_missing_from_vf",
        "check_assets_cpl_uuid",
        // signature / certificates
        "certif_der_decoding", "check_certif_basic_constraint", "check_certif_date",
        "check_certif_date_expired", "check_certif_date_overflow", "check_certif_extensions",
        "check_certif_fields", "check_certif_fields_encoding", "check_certif_key_usage",
        "check_certif_multi_role", "check_certif_organization_name",
        "check_certif_publickey_thumbprint", "check_certif_revokation_list", "check_certif_role",
        "check_certif_rsa_validity", "check_certif_signature", "check_certif_signature_algorithm",
        "check_certif_version", "check_xml_certif_issuer_coherence", "check_xml_certif_serial_coherence",
        "check_sign_canonicalization_algorithm", "check_sign_chain_coherence",
        "check_sign_chain_coherence_signature_algorithm", "check_sign_chain_length",
        "check_sign_digest_algorithm", "check_sign_issuer_name", "check_sign_issuer_serial",
        "check_sign_signature_algorithm", "check_sign_transform_algorithm", "check_document_signature",
        // CPL content / DCNC
        "check_dcnc_compliance", "check_dcnc_field_aspect_ratio", "check_dcnc_field_claim_aspectratio",
        "check_dcnc_field_claim_audio", "check_dcnc_field_claim_caption", "check_dcnc_field_claim_dimension",
        "check_dcnc_field_claim_dolbyvision", "check_dcnc_field_claim_eclaircolor",
        "check_dcnc_field_claim_framerate", "check_dcnc_field_claim_immersive_sound",
        "check_dcnc_field_claim_packagetype", "check_dcnc_field_claim_resolution",
        "check_dcnc_field_claim_standard", "check_dcnc_field_claim_subtitle", "check_dcnc_field_date",
        "check_dcnc_field_dimension", "check_dcnc_field_package_type", "check_dcnc_field_redband",
        // per-track compliance
        "check_picture_cpl_archival_framerate", "check_picture_cpl_avg_bitrate",
        "check_picture_cpl_editrate_framerate", "check_picture_cpl_encoding", "check_picture_cpl_framerate",
        "check_picture_cpl_hfr_framerate", "check_picture_cpl_max_bitrate", "check_picture_cpl_resolution",
        "check_sound_cpl_blockalign", "check_sound_cpl_channel_assignments", "check_sound_cpl_channels",
        "check_sound_cpl_channels_odd", "check_sound_cpl_format", "check_sound_cpl_quantization",
        "check_sound_cpl_sampling",
        "check_atmos_cpl_channels", "check_atmos_cpl_essence_encoding", "check_atmos_cpl_objects",
        "check_subtitle_dcp_format", "check_subtitle_cpl_concurrent_visibility",
        "check_subtitle_cpl_content", "check_subtitle_cpl_duplicated_uuid", "check_subtitle_cpl_duration",
        "check_subtitle_cpl_editrate", "check_subtitle_cpl_empty", "check_subtitle_cpl_entry_point",
        "check_subtitle_cpl_first_tt_event", "check_subtitle_cpl_font", "check_subtitle_cpl_font_glyph",
        "check_subtitle_cpl_font_ref", "check_subtitle_cpl_font_size", "check_subtitle_cpl_image",
        "check_subtitle_cpl_language", "check_subtitle_cpl_loadfont", "check_subtitle_cpl_max_elements",
        "check_subtitle_cpl_position", "check_subtitle_cpl_reel_number", "check_subtitle_cpl_st_timing",
        "check_subtitle_cpl_uuid", "check_subtitle_cpl_uuid_case", "check_subtitle_cpl_xml",
    };

    /// <summary>
    /// Built from Names, so this must stay declared after Names. A duplicate name in Names makes
    /// ToDictionary throw during type initialisation.
    /// </summary>
    static readonly Dictionary<string, int> _index =
        Names.Select((n, i) => (n, i)).ToDictionary(p => p.n, p => p.i, StringComparer.Ordinal);

    /// <summary>Comparer ordering by run order, then by name (stable for checks absent from the list).</summary>
    public static IComparer<string> Comparer { get; } = Comparer<string>.Create((a, b) =>
    {
        // Unknown checks all share int.MaxValue, so they tie here and the ordinal name compare
        // puts them in alphabetical order after the listed checks.
        var c = IndexOf(a).CompareTo(IndexOf(b));
        return c != 0 ? c : string.CompareOrdinal(a, b);
    });
}

/// <summary>Pure, UI-free rules for reconciling one validator check's row: deriving its outcome from its
/// own findings and the engine's own worst severity, collapsing those to a glyph/emphasis, and parsing the
/// running engine lines — per-check, so no cross-check leakage.</summary>
public static class CheckRowSeverity
{
    /// <summary>Final row outcome from the check's own findings + overall status, with an authoritative engine
    /// line recovering what the parse dropped. When the engine's tone is at least a warning, takes
    /// the WORSE of the finding-derived tone and the engine's own line.</summary>
    public static CheckRowOutcome Final(CheckRowStatus status, FindingTone worst, bool hasFindings, string? engineWorst)
    {
        // A null or empty engine value maps to None, and any unrecognised value maps to Error.
        var engine = ToneOf(engineWorst);
        // A failed check with no parsed findings takes its tone from the engine line alone. For
        // example, FAIL with "warning" gives Warning, and FAIL with "none" gives Pass.
        if (!hasFindings && status == CheckRowStatus.Fail && engineWorst is not null)
            return Final(status, engine);
        // A failure with no findings and no engine line still has to show as an error, never as a
        // pass.
        if (!hasFindings && status == CheckRowStatus.Fail)
            return CheckRowOutcome.Error;
        // The engine only raises the outcome and never lowers it. An engine "info" or "none"
        // leaves the finding-derived tone unchanged. Example: finding Info with engine Warning
        // gives Warning.
        return Final(status, engine >= FindingTone.Warning ? Worse(worst, engine) : worst);
    }

    /// <summary>An engine finding_severity string ("none"/"info"/"warning"/"error") → its tone class;
    /// an unknown value counts as an error.</summary>
    public static FindingTone ToneOf(string? severity) =>
        (severity?.ToLowerInvariant()) switch
        {
            "none" or "" or null => FindingTone.None,
            "error" => FindingTone.Error,
            "warning" => FindingTone.Warning,
            "info" => FindingTone.Info,
            _ => FindingTone.Error,
        };

    /// <summary>Outcome from a final status + worst finding tone. Any error/warning/info finding decides the
    /// outcome on its own; without findings a skipped or orphan status shows as such, anything else as a pass.</summary>
    public static CheckRowOutcome Final(CheckRowStatus status, FindingTone worst) => worst switch
    {
        FindingTone.Error => CheckRowOutcome.Error,
        FindingTone.Warning => CheckRowOutcome.Warning,
        FindingTone.Info => CheckRowOutcome.Info,
        _ => status switch
        {
            CheckRowStatus.Skipped => CheckRowOutcome.Skipped,
            CheckRowStatus.Orphan => CheckRowOutcome.Orphan,
            _ => CheckRowOutcome.Pass,
        },
    };

    /// <summary>Outcome while running, from the worst finding tone seen.</summary>
    public static CheckRowOutcome Live(FindingTone worst) => Final(CheckRowStatus.Pass, worst);

    /// <summary>
    /// Relies on FindingTone being declared in increasing severity. Reordering the enum breaks this
    /// and the &gt;= Warning test above.
    /// </summary>
    public static FindingTone Worse(FindingTone a, FindingTone b) => a < b ? b : a;

    /// <summary>The row's symbol — a failing check (any error) is always red ✗.</summary>
    public static string Glyph(CheckRowOutcome o) => o switch
    {
        CheckRowOutcome.Error => "✗",
        CheckRowOutcome.Warning => "!",
        CheckRowOutcome.Info => "i",
        CheckRowOutcome.Skipped => "○",
        CheckRowOutcome.Orphan => "?",
        _ => "✓",
    };

    /// <summary>Parse the validator's per-check running-log line: "[timestamp] PASS|FAIL name …, worst y"
    /// (worst = none|error|warning|info). The name runs up to the next space. Returns the check name and,
    /// for a FAIL, the worst tone (error when not given).</summary>
    public static bool TryParseLive(string? line, out string name, out FindingTone worst)
    {
        name = "";
        worst = FindingTone.None;
        // A line that does not start with '[' is treated as other log output, not as a check
        // result.
        if (string.IsNullOrEmpty(line) || line[0] != '[') return false;
        var close = line.IndexOf("] ", StringComparison.Ordinal);
        if (close < 0) return false;
        // Skips past "] ". The first "] " in the line is taken as the end of the timestamp.
        var body = line.Substring(close + 2);
        bool pass = body.StartsWith("PASS ", StringComparison.Ordinal);
        bool fail = body.StartsWith("FAIL ", StringComparison.Ordinal);
        if (!pass && !fail) return false;
        // The search starts after the 5-character "PASS "/"FAIL " prefix. With no further space,
        // the whole rest of the line is the name.
        var sp = body.IndexOf(' ', 5);
        name = sp > 5 ? body.Substring(5, sp - 5) : body.Substring(5);
        // "PASS " or "FAIL " with nothing after it, or with a second space right away, gives an
        // empty name and is rejected.
        if (name.Length == 0) return false;
        // PASS lines report no tone, so worst stays None.
        if (pass) return true;
        worst = FindingTone.Error;
        // The last ", worst " is used, so a name or message that contains the phrase earlier does
        // not confuse the parse.
        var wi = body.LastIndexOf(", worst ", StringComparison.Ordinal);
        if (wi > 0)
        {
            var tail = body.Substring(wi + ", worst ".Length);
            // The severity word ends at the next space. Anything after it is ignored, for example
            // "warning (3)" still gives "warning".
            var k = tail.IndexOf(' ');
            var word = k > 0 ? tail.Substring(0, k) : tail;
            // Unlike ToneOf, this match is case-sensitive. "Warning" falls to the default and
            // counts as an error.
            worst = word switch
            {
                "error" => FindingTone.Error,
                "warning" => FindingTone.Warning,
                "info" => FindingTone.Info,
                "none" => FindingTone.None,
                _ => FindingTone.Error,
            };
        }
        return true;
    }
}
