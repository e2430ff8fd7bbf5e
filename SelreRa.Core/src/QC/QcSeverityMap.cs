/*
 * Maps QC event class names to a severity and a display label, and maps a severity to a CSS token
 * and a colour key. Two static tables keyed by the same snake_case class names back the class
 * lookups, so a new class usually needs an entry in both. Lookups never throw for an unlisted
 * name: severity falls back to Info and the label is built from the name itself. The two severity
 * switches are independent of the tables and only translate a severity into presentation strings.
 * The tables are filled once during type initialisation and only read afterwards.
 */
namespace SelreRa.Core.QC;

/// <summary>
/// Authoritative severity ladder for every QC event class emitted by detectors, the presets
/// layer, the visual report, and the host UI. Public so any layer can ask "what severity is
/// this class?" without re-encoding the assignment.
/// </summary>
public static class QcSeverityMap
{
    /// <summary>
    /// Keys compare ordinally, so matching is exact and case-sensitive: "QR_Detected" misses and
    /// falls back to Info in ForClass. Because entries use indexer assignment, a repeated key
    /// silently overwrites the earlier value instead of throwing at start-up. Any entry here mapped
    /// to Info yields the same ForClass result as leaving the class out. Listing it still records
    /// the choice explicitly. The clipped signal classes sit at Critical while their unclipped
    /// counterparts sit at Warning, so the suffix alone changes the rank.
    /// </summary>
    private static readonly Dictionary<string, QcSeverity> ClassSeverity = new(StringComparer.Ordinal)
    {
        ["countdown_slate"]              = QcSeverity.Warning,
        ["qr_detected"]                  = QcSeverity.Info,
        ["url_detected"]                 = QcSeverity.Info,
        ["test_signal"]                  = QcSeverity.Error,
        ["offline_slug"]                 = QcSeverity.Critical,
        ["artifact"]                     = QcSeverity.Warning,
        ["normal"]                       = QcSeverity.Ok,
        ["show_slate"]                   = QcSeverity.Info,
        ["blanking_violation"]           = QcSeverity.Warning,
        ["blanking_not_measurable"]      = QcSeverity.Info,
        ["signal_luma_superwhite"]       = QcSeverity.Warning,
        ["signal_luma_superblack"]       = QcSeverity.Warning,
        ["signal_brng"]                  = QcSeverity.Warning,
        ["signal_rgb_illegal"]           = QcSeverity.Warning,
        ["signal_chroma_illegal"]        = QcSeverity.Warning,
        ["signal_luma_superblack_clipped"]  = QcSeverity.Critical,
        ["signal_luma_superwhite_clipped"]  = QcSeverity.Critical,
        ["signal_chroma_illegal_clipped"]   = QcSeverity.Critical,
        ["signal_rgb_illegal_clipped"]      = QcSeverity.Critical,
        ["pse_flash"]                    = QcSeverity.Critical,
        ["pse_saturated_red"]            = QcSeverity.Critical,
        ["pse_pattern"]                  = QcSeverity.Critical,
        ["pse_flash_extended"]           = QcSeverity.Warning,
        ["pse_flash_rate"]               = QcSeverity.Warning,
        ["pse_flash_near_area"]          = QcSeverity.Warning,
        ["pse_flash_near_contrast"]      = QcSeverity.Warning,
        ["temporal_freeze"]              = QcSeverity.Warning,
        ["container_range_mistag"]       = QcSeverity.Error,
        ["container_field_order_lie"]    = QcSeverity.Warning,
        ["container_par_lie"]            = QcSeverity.Warning,
        ["container_color_sd_tag"]       = QcSeverity.Warning,
        ["container_color_matrix_mismatch"] = QcSeverity.Warning,
        ["container_color_undefined"]    = QcSeverity.Info,
        ["container_drop_frame"]         = QcSeverity.Warning,
        ["container_repeat_frame"]       = QcSeverity.Info,
        ["container_packet_noise"]       = QcSeverity.Error,
        ["container_timecode"]           = QcSeverity.Info,
        ["container_timecode_break"]     = QcSeverity.Warning,
        ["container_integrity"]          = QcSeverity.Info,
        ["container_integrity_mismatch"] = QcSeverity.Error,
        ["audio_silence_gap"]            = QcSeverity.Warning,
        ["audio_clipping"]               = QcSeverity.Error,
        ["audio_dual_mono"]              = QcSeverity.Warning,
        ["audio_silent_channel"]         = QcSeverity.Warning,
        ["audio_polarity_inverted"]      = QcSeverity.Warning,
        ["audio_language"]               = QcSeverity.Info,
        ["audio_language_change"]        = QcSeverity.Info,
        ["audio_channels_undeclared"]    = QcSeverity.Info,
        ["audio_channel_ambiguous"]      = QcSeverity.Warning,
        ["audio_channel_unrecognised"]   = QcSeverity.Warning,
        ["audio_routing_conflict"]       = QcSeverity.Error,
        ["audio_routing_warning"]        = QcSeverity.Warning,
        ["audio_routing_note"]           = QcSeverity.Info,
        ["temporal_black_frames"]        = QcSeverity.Info,
        ["hdr_format_detected"]          = QcSeverity.Info,
        ["hdr_dovi_rpu"]                 = QcSeverity.Info,
        ["hdr_hdr10plus_dynamic"]        = QcSeverity.Info,
        ["hdr_incomplete_metadata"]      = QcSeverity.Warning,
        ["hdr_primaries_mismatch"]       = QcSeverity.Error,
        ["hdr_bitdepth"]                 = QcSeverity.Warning,
        ["hdr_metadata_zero"]            = QcSeverity.Warning,
        ["hdr_metadata_implausible"]     = QcSeverity.Error,
        ["hdr_metadata_exceeds_mastering"] = QcSeverity.Warning,
        ["hdr_measured_light_level"]     = QcSeverity.Info,
        ["hdr_cll_under_declared"]       = QcSeverity.Warning,
        ["hdr_fall_under_declared"]      = QcSeverity.Warning,
        ["hdr_gamut_measured"]           = QcSeverity.Info,
        ["hdr_wcg_underused"]            = QcSeverity.Warning,
        ["caption_track_summary"]        = QcSeverity.Info,
        ["caption_no_language"]          = QcSeverity.Warning,
        ["caption_reading_speed_high"]   = QcSeverity.Warning,
        ["caption_display_too_short"]    = QcSeverity.Warning,
        ["caption_display_too_long"]     = QcSeverity.Warning,
        ["caption_overlap"]              = QcSeverity.Error,
        ["caption_gap_short"]            = QcSeverity.Info,
        ["caption_empty"]                = QcSeverity.Warning,
        ["caption_stream_detected"]      = QcSeverity.Info,
        ["caption_absent"]               = QcSeverity.Info,
        ["caption_speech_summary"]       = QcSeverity.Info,
        ["caption_missing_speech"]       = QcSeverity.Warning,
        ["caption_sync_drift"]           = QcSeverity.Info,
        ["caption_accuracy_low"]         = QcSeverity.Info,
        ["caption_language_mismatch"]    = QcSeverity.Warning,
        ["artifact_combing"]             = QcSeverity.Warning,
        ["artifact_cadence"]             = QcSeverity.Info,
        ["artifact_cadence_break"]       = QcSeverity.Warning,
        ["artifact_banding"]             = QcSeverity.Warning,
        ["artifact_macroblocking"]       = QcSeverity.Warning,
    };

    /// <summary>
    /// Display names for the same class keys, with the same ordinal, case-sensitive matching and
    /// overwrite-on-duplicate behaviour as the severity table. A class missing here still gets a
    /// label, but only the mechanical fallback in LabelForClass. For example,
    /// "signal_luma_superwhite" without its entry would read "Signal Luma Superwhite" rather than
    /// "Luma Super-White". Abbreviations such as PSE, HDR or PAR would also lose their casing.
    /// Keeping both tables' key sets in step avoids a class having a curated severity but a derived
    /// label, or the reverse.
    /// </summary>
    private static readonly Dictionary<string, string> ClassLabel = new(StringComparer.Ordinal)
    {
        ["countdown_slate"]          = "Countdown Slate",
        ["qr_detected"]              = "QR Code Detected",
        ["url_detected"]             = "URL Detected",
        ["test_signal"]              = "Test Signal",
        ["offline_slug"]             = "Offline Slug",
        ["artifact"]                 = "Artifact",
        ["normal"]                   = "Normal",
        ["show_slate"]               = "Show Slate",
        ["blanking_violation"]       = "Blanking Violation",
        ["blanking_not_measurable"]  = "Blanking Not Measurable",
        ["signal_luma_superwhite"]   = "Luma Super-White",
        ["signal_luma_superblack"]   = "Luma Super-Black",
        ["signal_brng"]              = "Broadcast Range",
        ["signal_rgb_illegal"]       = "RGB Illegal",
        ["signal_chroma_illegal"]    = "Chroma Illegal",
        ["signal_luma_superblack_clipped"]  = "Luma Super-Black (Clipped)",
        ["signal_luma_superwhite_clipped"]  = "Luma Super-White (Clipped)",
        ["signal_chroma_illegal_clipped"]   = "Chroma Illegal (Clipped)",
        ["signal_rgb_illegal_clipped"]      = "RGB Illegal (Clipped)",
        ["pse_flash"]                = "PSE Flash",
        ["pse_saturated_red"]        = "PSE Saturated Red",
        ["pse_pattern"]              = "PSE Pattern",
        ["pse_flash_extended"]       = "PSE Caution: Extended Flash",
        ["pse_flash_rate"]           = "PSE Caution: Flash Rate",
        ["pse_flash_near_area"]      = "PSE Caution: Near Area",
        ["pse_flash_near_contrast"]  = "PSE Caution: Near Contrast",
        ["temporal_freeze"]          = "Temporal Freeze",
        ["container_range_mistag"]   = "Container: Range Mistag",
        ["container_field_order_lie"] = "Container: Field-Order Lie",
        ["container_par_lie"]        = "Container: PAR Lie",
        ["container_color_sd_tag"]   = "Container: SD Color Tag on HD",
        ["container_color_matrix_mismatch"] = "Container: Color Matrix Mismatch",
        ["container_color_undefined"] = "Container: Undefined Color",
        ["container_drop_frame"]     = "Container: Dropped Frame",
        ["container_repeat_frame"]   = "Container: Repeated Frame",
        ["container_packet_noise"]   = "Container: Packet Corruption",
        ["container_timecode"]       = "Container: Timecode",
        ["container_timecode_break"] = "Container: Timecode Break",
        ["container_integrity"]      = "Container: File Integrity",
        ["container_integrity_mismatch"] = "Container: File Integrity Mismatch",
        ["audio_silence_gap"]        = "Audio: Silence Gap",
        ["audio_clipping"]           = "Audio: Clipping",
        ["audio_dual_mono"]          = "Audio: Dual Mono",
        ["audio_silent_channel"]     = "Audio: Silent Channel",
        ["audio_polarity_inverted"]  = "Audio: Inverted Polarity",
        ["audio_language"]           = "Audio: Language",
        ["audio_language_change"]    = "Audio: Language Change",
        ["audio_channels_undeclared"] = "Audio: Channels Undeclared",
        ["audio_channel_ambiguous"]  = "Audio: Channel Ambiguous",
        ["audio_channel_unrecognised"] = "Audio: Channel Label Unrecognised",
        ["audio_routing_conflict"]   = "Audio: Routing Conflict",
        ["audio_routing_warning"]    = "Audio: Routing Warning",
        ["audio_routing_note"]       = "Audio: Routing Note",
        ["temporal_black_frames"]    = "Black Frames",
        ["hdr_format_detected"]      = "HDR: Format Detected",
        ["hdr_dovi_rpu"]             = "HDR: Dolby Vision RPU",
        ["hdr_hdr10plus_dynamic"]    = "HDR: HDR10+ Dynamic Metadata",
        ["hdr_incomplete_metadata"]  = "HDR: Incomplete Metadata",
        ["hdr_primaries_mismatch"]   = "HDR: Primaries Mismatch",
        ["hdr_bitdepth"]             = "HDR: Bit Depth",
        ["hdr_metadata_zero"]        = "HDR: Zero Light Level",
        ["hdr_metadata_implausible"] = "HDR: Implausible Metadata",
        ["hdr_metadata_exceeds_mastering"] = "HDR: Exceeds Mastering Peak",
        ["hdr_measured_light_level"] = "HDR: Measured Light Level",
        ["hdr_cll_under_declared"]   = "HDR: MaxCLL Under-Declared",
        ["hdr_fall_under_declared"]  = "HDR: MaxFALL Under-Declared",
        ["hdr_gamut_measured"]       = "HDR: Gamut Measured",
        ["hdr_wcg_underused"]        = "HDR: Wide-Gamut Underused",
        ["caption_track_summary"]    = "Captions: Track Summary",
        ["caption_no_language"]      = "Captions: No Language",
        ["caption_reading_speed_high"] = "Captions: Reading Speed High",
        ["caption_display_too_short"] = "Captions: Display Too Short",
        ["caption_display_too_long"]  = "Captions: Display Too Long",
        ["caption_overlap"]          = "Captions: Overlap",
        ["caption_gap_short"]        = "Captions: Short Gap",
        ["caption_empty"]            = "Captions: Empty Event",
        ["caption_stream_detected"]  = "Captions: Stream Detected",
        ["caption_absent"]           = "Captions: None Present",
        ["caption_speech_summary"]   = "Captions: Speech Summary",
        ["caption_missing_speech"]   = "Captions: Missing Speech",
        ["caption_sync_drift"]       = "Captions: Sync Drift",
        ["caption_accuracy_low"]     = "Captions: Accuracy Low",
        ["caption_language_mismatch"] = "Captions: Language Mismatch",
        ["artifact_combing"]         = "Artifact: Combing",
        ["artifact_cadence"]         = "Artifact: Cadence",
        ["artifact_cadence_break"]   = "Artifact: Cadence Break",
        ["artifact_banding"]         = "Artifact: Banding (experimental)",
        ["artifact_macroblocking"]   = "Artifact: Macroblocking (experimental)",
    };

    /// <summary>
    /// Resolves through a single TryGetValue, so an unknown or misspelt class is reported as Info
    /// rather than raising an error, and nothing signals the miss. A null className makes
    /// Dictionary.TryGetValue throw ArgumentNullException, so callers must pass a non-null name.
    /// </summary>
    public static QcSeverity ForClass(string className)
        => ClassSeverity.TryGetValue(className, out var s) ? s : QcSeverity.Info;

    /// <summary>
    /// On a miss, the fallback replaces each underscore with a space and then title-cases with the
    /// current culture's rules. For example, "audio_new_check" becomes "audio new check" and then
    /// "Audio New Check". TextInfo.ToTitleCase leaves words that are entirely upper case unchanged,
    /// so "hdr_MAXCLL" gives "Hdr MAXCLL". Because CurrentCulture is used, the same name can render
    /// differently under different UI cultures. Table hits are returned verbatim regardless of
    /// culture.
    /// </summary>
    public static string LabelForClass(string className)
        => ClassLabel.TryGetValue(className, out var lbl)
            ? lbl
            : System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(className.Replace('_', ' '));

    /// <summary>
    /// Translates a severity into the token a stylesheet keys on. Warning becomes "warn" rather
    /// than "warning", so styles must use that exact spelling. The discard arm returns "info" for
    /// any value outside the five named members, such as an integer cast to QcSeverity. This
    /// mirrors ForClass treating anything unrecognised as Info.
    /// </summary>
    public static string CssToken(QcSeverity severity) => severity switch
    {
        QcSeverity.Critical => "critical",
        QcSeverity.Error    => "error",
        QcSeverity.Warning  => "warn",
        QcSeverity.Info     => "info",
        QcSeverity.Ok       => "ok",
        _ => "info"
    };

    /// <summary>
    /// Same five-way mapping as CssToken, but yielding a prefixed resource key instead of a CSS
    /// token. The two switches must stay in step when a severity is added, or a new level falls
    /// through to the Info entry here. Warning again uses the shortened "Warn" form, and any
    /// unnamed value resolves to the Info key.
    /// </summary>
    public static string ColorKey(QcSeverity severity) => severity switch
    {
        QcSeverity.Critical => "Raldenix.Critical",
        QcSeverity.Error    => "Raldenix.Error",
        QcSeverity.Warning  => "Raldenix.Warn",
        QcSeverity.Info     => "Raldenix.Info",
        QcSeverity.Ok       => "Raldenix.Ok",
        _ => "Raldenix.Info"
    };
}
