/*
 * Assigns each QC finding class name a QcImpact severity through one static dictionary that is
 * built once, when the type is first used, and is only read afterwards. ForClass does the lookup
 * by class name. ForCheckId turns a dot-separated probe id into a class name and hands it to
 * ForClass, so both routes share one table and one fallback. Null or empty input and unknown names
 * come back as QcImpact.Unspecified rather than throwing. Entries are set by indexer assignment,
 * so a key written twice keeps its last value instead of failing when the table is built. All
 * exposes that same dictionary instance through a read-only interface.
 */
using System.Collections.Generic;

namespace SelreRa.Core.QC;

/// <summary>
/// The class/id -> <see cref="QcImpact"/> assignment table, curated against the
/// broadcast-QC domain (harms a delivery / fails a spec / a visible defect).
/// </summary>
/// <remarks>
/// <para>A class with no entry returns <see cref="QcImpact.Unspecified"/> -- never an
/// exception.</para>
/// <para>This compiles into SelreRa.Core so any reader gets the same mapping a CLI/MCP
/// caller gets.</para>
/// </remarks>
public static class QcImpactMap
{
    /// <summary>Keyed by class name -- e.g. <c>pse_flash</c>, <c>container_range_mistag</c>.
    /// Callers going through a probe.json id rather than a class name should use
    /// <see cref="ForCheckId"/>.</summary>
    private static readonly Dictionary<string, QcImpact> Map = new()
    {
        // ---- Blocks Delivery ----
        ["qr_detected"] = QcImpact.EditorialReview,
        ["url_detected"] = QcImpact.EditorialReview,
        ["offline_slug"]                     = QcImpact.BlocksDelivery,
        ["pse_flash"]                        = QcImpact.BlocksDelivery,
        ["pse_saturated_red"]                = QcImpact.BlocksDelivery,
        ["pse_pattern"]                      = QcImpact.BlocksDelivery,
        ["signal_luma_superwhite_clipped"]   = QcImpact.BlocksDelivery,
        ["signal_luma_superblack_clipped"]   = QcImpact.BlocksDelivery,
        ["signal_chroma_illegal_clipped"]    = QcImpact.BlocksDelivery,
        ["signal_rgb_illegal_clipped"]       = QcImpact.BlocksDelivery,
        ["container_range_mistag"]           = QcImpact.BlocksDelivery,
        ["container_field_order_lie"]        = QcImpact.BlocksDelivery,
        ["container_par_lie"]                = QcImpact.BlocksDelivery,
        ["container_packet_noise"]           = QcImpact.BlocksDelivery,
        ["container_integrity_mismatch"]     = QcImpact.BlocksDelivery,
        ["hdr_primaries_mismatch"]           = QcImpact.BlocksDelivery,
        ["hdr_metadata_implausible"]         = QcImpact.BlocksDelivery,

        // ---- Fails Common Delivery Specs ----
        ["signal_luma_superwhite"]           = QcImpact.FailsSpecs,
        ["signal_luma_superblack"]           = QcImpact.FailsSpecs,
        ["signal_chroma_illegal"]            = QcImpact.FailsSpecs,
        ["signal_rgb_illegal"]               = QcImpact.FailsSpecs,
        ["blanking_violation"]               = QcImpact.FailsSpecs,
        ["blanking_not_measurable"]          = QcImpact.Advisory,  // extraction/setup, not a finding
        ["audio_clipping"]                   = QcImpact.FailsSpecs,
        ["audio_silence_gap"]                = QcImpact.FailsSpecs,
        ["audio_dual_mono"]                  = QcImpact.FailsSpecs,
        ["audio_silent_channel"]             = QcImpact.FailsSpecs,
        ["audio_polarity_inverted"]          = QcImpact.FailsSpecs,
        ["audio_channel_ambiguous"]          = QcImpact.FailsSpecs,
        ["container_color_sd_tag"]           = QcImpact.FailsSpecs,
        ["container_color_matrix_mismatch"]  = QcImpact.FailsSpecs,
        ["hdr_incomplete_metadata"]          = QcImpact.FailsSpecs,
        ["hdr_bitdepth"]                     = QcImpact.FailsSpecs,
        ["hdr_metadata_zero"]                = QcImpact.FailsSpecs,
        ["hdr_metadata_exceeds_mastering"]   = QcImpact.FailsSpecs,
        ["hdr_cll_under_declared"]           = QcImpact.FailsSpecs,
        ["hdr_fall_under_declared"]          = QcImpact.FailsSpecs,
        ["hdr_wcg_underused"]                = QcImpact.FailsSpecs,

        // ---- Visible Defect (Inspect) ----
        ["artifact"]                         = QcImpact.VisibleDefect,
        ["temporal_freeze"]                  = QcImpact.VisibleDefect,
        ["artifact_combing"]                 = QcImpact.VisibleDefect,
        ["artifact_cadence_break"]           = QcImpact.VisibleDefect,
        ["artifact_banding"]                 = QcImpact.VisibleDefect,
        ["edit_detection"]                   = QcImpact.Advisory,

        // ---- Editorial Review ----
        ["test_signal"]                      = QcImpact.EditorialReview,
        ["countdown_slate"]                  = QcImpact.EditorialReview,
        ["show_slate"]                       = QcImpact.EditorialReview,
        ["temporal_black_frames"]            = QcImpact.EditorialReview,
        ["audio_channel_unrecognised"]       = QcImpact.EditorialReview,
        ["audio_channels_undeclared"]        = QcImpact.Advisory,

        // ---- Advisory ----
        ["signal_brng"]                      = QcImpact.Advisory,
        ["pse_flash_extended"]               = QcImpact.Advisory,
        ["pse_flash_rate"]                   = QcImpact.Advisory,
        ["pse_flash_near_area"]              = QcImpact.Advisory,
        ["pse_flash_near_contrast"]          = QcImpact.Advisory,
        ["artifact_cadence"]                 = QcImpact.Advisory,
        ["container_color_undefined"]        = QcImpact.Advisory,
        ["container_repeat_frame"]           = QcImpact.Advisory,
        ["container_timecode"]               = QcImpact.Advisory,
        ["container_integrity"]              = QcImpact.Advisory,
        ["container_drop_frame"]             = QcImpact.VisibleDefect,
        ["container_timecode_break"]         = QcImpact.FailsSpecs,
        ["audio_language"]                   = QcImpact.Advisory,
        ["audio_language_change"]            = QcImpact.Advisory,

        ["hdr_format_detected"]              = QcImpact.Advisory,
        ["hdr_measured_light_level"]         = QcImpact.Advisory,
        ["hdr_gamut_measured"]               = QcImpact.Advisory,

        ["caption_track_summary"]            = QcImpact.Advisory,
        ["caption_overlap"]                  = QcImpact.FailsSpecs,
        ["caption_gap_short"]                = QcImpact.Advisory,
        ["caption_reading_speed_high"]       = QcImpact.FailsSpecs,
        ["caption_display_too_short"]        = QcImpact.FailsSpecs,
        ["caption_display_too_long"]         = QcImpact.FailsSpecs,
        ["caption_stream_detected"]          = QcImpact.Advisory,
        ["caption_empty"]                    = QcImpact.FailsSpecs,
        ["caption_absent"]                   = QcImpact.Advisory,
        ["caption_missing_speech"]           = QcImpact.FailsSpecs,
        ["caption_no_language"]              = QcImpact.FailsSpecs,
        ["caption_language_mismatch"]        = QcImpact.FailsSpecs,
        ["caption_speech_summary"]           = QcImpact.Advisory,
        ["caption_sync_drift"]               = QcImpact.Advisory,
        ["caption_accuracy_low"]             = QcImpact.Advisory,
    };

    /// <summary>Returns <see cref="QcImpact.Unspecified"/> for a class with no entry --
    /// never an exception.</summary>
    public static QcImpact ForClass(string? className)
    {
        // The IsNullOrEmpty check runs first and short-circuits, which keeps a null key away from
        // Dictionary.TryGetValue, where it would throw ArgumentNullException. The dictionary uses
        // the default string comparer, so matching is ordinal and case-sensitive: "pse_flash"
        // yields BlocksDelivery, while "PSE_FLASH" or "pse_flash " misses and yields Unspecified.
        // Any name absent from the table lands on the same Unspecified branch as a blank one, so
        // the result alone cannot tell an unknown class from missing input.
        return !string.IsNullOrEmpty(className) && Map.TryGetValue(className, out var impact)
            ? impact
            : QcImpact.Unspecified;
    }

    /// <summary>Resolves a probe.json check <c>id</c> (dot-shaped, e.g. "pse.pattern",
    /// "container.range_mistag") to its class name's impact (class names are the id with
    /// '.'->'_').</summary>
    public static QcImpact ForCheckId(string? checkId)
    {
        // Every '.' becomes '_' and nothing else changes, and ForClass then does the lookup. For
        // example, "container.range_mistag" becomes "container_range_mistag" and resolves to
        // BlocksDelivery, and "pse.flash.extended" becomes "pse_flash_extended" and resolves to
        // Advisory. An id that already uses underscores passes through unchanged, so a plain class
        // name also works here. The guard returns before Replace, which would throw on a null
        // string. Case is kept, so a capitalised id misses here just as it would in ForClass.
        return string.IsNullOrEmpty(checkId) ? QcImpact.Unspecified : ForClass(checkId.Replace('.', '_'));
    }

    /// <summary>The full table.</summary>
    public static IReadOnlyDictionary<string, QcImpact> All => Map;
}
