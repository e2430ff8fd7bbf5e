using SelreRa.Core.Decode;
using SelreRa.Core.Reports;

namespace SelreRa.Core.QC;

/// <summary>
/// Container-side HDR conformance check. Runs once per session off the
/// already-collected <see cref="MediaProbeResult"/> — no per-frame work, so
/// it is safe to invoke from the post-process pipeline regardless of preset.
///
/// Recognises three delivery flavors by their stream metadata:
///   * PQ (smpte2084) — HDR10 / Dolby Vision PQ base
///   * HLG (arib-std-b67) — Hybrid Log-Gamma broadcast HDR
///   * Dolby Vision (any base — DVh1/DVhe profiles)
///
/// For PQ it also checks the static-metadata SEI (MaxCLL/MaxFALL,
/// mastering-display) for presence and plausibility. The per-pixel
/// measured-content CLL/FALL estimate lives in
/// <see cref="SelreRa.Core.QC.HdrLightLevelAnalyzer"/>.
/// </summary>
public static class HdrConformanceAnalyzer
{
    // Stream-level transfer characteristics tags (as ffprobe / MediaInfo
    // report them). The text is ffmpeg's approximation of the SMPTE token.
    private const string TransferPq  = "smpte2084";
    /// <summary>
    /// Compared case-insensitively against the probe's transfer tag; any other transfer, HLG aside,
    /// is not treated as HDR here unless Dolby Vision is flagged.
    /// </summary>
    private const string TransferHlg = "arib-std-b67";

    /// <summary>
    /// Run the analyzer against an already-collected probe result. Returns
    /// zero-or-more events; null probe / no HDR signature → empty list.
    /// </summary>
    /// <param name="options">Analysis options; HdrEnabled gates emission.</param>
    /// <param name="probe">Probe captured before the decode loop. May be null when the probe pass timed out or errored.</param>
    /// <param name="sourceWidth">Frame width; not used by these checks.</param>
    /// <param name="durationMs">Program runtime in ms — the event range extends across the full duration.</param>
    /// <param name="fps">Frame rate for the timecode envelope.</param>
    /// <param name="startTimecode">Program start timecode, passed through to each event.</param>
    /// <param name="endTimecode">Program end; the event range spans the whole program.</param>
    public static IReadOnlyList<QcEvent> Run(
        AnalysisOptions options,
        MediaProbeResult? probe,
        int sourceWidth,
        long durationMs,
        double fps,
        string? startTimecode,
        string? endTimecode)
    {
        // Both guards return a shared empty array, so callers must not mutate the result.
        if (!options.HdrEnabled) return Array.Empty<QcEvent>();
        if (probe is null) return Array.Empty<QcEvent>();

        var result = new List<QcEvent>();
        // An error string means the probe's metadata fields cannot be relied on, so their absence
        // is not reported.
        if (!string.IsNullOrEmpty(probe.Error))
        {
            // Probe never completed; emit nothing rather than synthesize
            // bogus "no metadata" warnings off an error-only probe.
            System.Console.WriteLine("[HdrConformanceAnalyzer] Skipping: probe carries error: " + probe.Error);
            return Array.Empty<QcEvent>();
        }

        // ---- 1. HDR signature detection ----
        // BT.2020 primaries alone are not taken as HDR: wide-gamut SDR (BT.2020 primaries
        // at BT.709 gamma) is correctly tagged SDR. A Dolby Vision base is covered by the
        // HasDolbyVision test below.
        string transfer = probe.ColorTransfer ?? "";
        // Null tags become empty strings, so the checks below read an untagged stream as unknown
        // and skip it rather than flag it.
        string primaries = probe.ColorPrimaries ?? "";
        bool isPq  = transfer.Equals(TransferPq,  StringComparison.OrdinalIgnoreCase);
        bool isHlg = transfer.Equals(TransferHlg, StringComparison.OrdinalIgnoreCase);

        // A stream that is neither PQ, HLG nor Dolby Vision yields no events at all, not even the
        // format-detected one.
        if (!(isPq || isHlg || probe.HasDolbyVision))
            return Array.Empty<QcEvent>();

        // Program-wide envelope — these are whole-asset checks. Avoids forcing
        // the UI to render zero-width breadcrumbs at 00:00:00:00.
        long startMs = 0;
        // The end is kept at least 1 ms and 1 frame, so a zero or missing duration still gives a
        // non-empty range.
        long endMs = Math.Max(1L, durationMs);
        int startFrame = 0;
        // Frames are duration times rate, with the rate floored at 0.001; e.g. 60000 ms at 24 fps
        // gives 1440.
        int endFrame = Math.Max(1, (int)Math.Round((durationMs / 1000.0) * Math.Max(0.001, fps)));

        string cllSummary  = probe.HasContentLightLevel ? $"MaxCLL {probe.MaxCll} cd/m2, MaxFALL {probe.MaxFall} cd/m2" : "no MaxCLL/MaxFALL";
        string mmdSummary  = probe.HasMasteringDisplay
            ? $"mastering-display {probe.MasteringMinLuminanceCdM2:0.####}–{probe.MasteringMaxLuminanceCdM2:0} cd/m2"
            : "no mastering-display metadata";

        // Always emitted once HDR is recognised, so every HDR source yields at least one event.
        result.Add(Make(
            "hdr.format_detected",
            "hdr_format_detected",
            $"HDR detected: {probe.HdrFormat}. Transfer {transfer}, primaries {(primaries.Length > 0 ? primaries : "(untagged)")}, {probe.BitDepth}-bit. {cllSummary}; {mmdSummary}.",
            startMs, endMs, startFrame, endFrame, startTimecode, endTimecode));

        // ---- 2. Color primaries must be BT.2020 for HDR-PQ (and HLG) ----
        if ((isPq || isHlg) && primaries.Length > 0 && !primaries.Equals("bt2020", StringComparison.OrdinalIgnoreCase))
            result.Add(Make(
                "hdr.primaries_mismatch",
                "hdr_primaries_mismatch",
                $"HDR transfer ({transfer}) declared with non-BT.2020 color primaries ('{primaries}'). HDR10 / HLG masters carry BT.2020 primaries; a mismatched primary tag drives wrong-gamut interpretation downstream.",
                startMs, endMs, startFrame, endFrame, startTimecode, endTimecode));

        // ---- 3. Bit depth must be ≥ 10 for HDR ----
        if ((isPq || isHlg) && probe.BitDepth > 0 && probe.BitDepth < 10)
            result.Add(Make(
                "hdr.bitdepth",
                "hdr_bitdepth",
                $"HDR transfer ({transfer}) on {probe.BitDepth}-bit content. HDR mandates ≥ 10-bit; 8-bit HDR bands severely in the shadows and is non-conformant for HDR10 / HLG delivery.",
                startMs, endMs, startFrame, endFrame, startTimecode, endTimecode));

        // ---- 4. PQ-specific static-metadata-presence check ----
        if (isPq && !probe.HasDolbyVision)
        {
            // Dolby Vision sources are skipped in this block and the next, since the condition
            // above excludes them.
            if (!probe.HasContentLightLevel || !probe.HasMasteringDisplay)
            {
                // Names exactly which of the two static-metadata blocks is absent, or both.
                string missing =
                    !probe.HasContentLightLevel && !probe.HasMasteringDisplay ? "MaxCLL/MaxFALL and mastering-display" :
                    !probe.HasContentLightLevel                              ? "MaxCLL/MaxFALL (content light level)" :
                                                                              "mastering-display color volume";
                result.Add(Make(
                    "hdr.incomplete_metadata",
                    "hdr_incomplete_metadata",
                    $"PQ (HDR10) transfer present but {missing} static metadata is missing. Many delivery specs (Netflix, Apple) reject HDR10 masters lacking the static-metadata SEI; a player without it falls back to a generic tone-map.",
                    startMs, endMs, startFrame, endFrame, startTimecode, endTimecode));
            }
        }

        // ---- 5. PQ static-metadata value sanity (zero / implausible / exceeds mastering) ----
        if (isPq && !probe.HasDolbyVision && probe.HasContentLightLevel)
        {
            // Either value at zero or below fires; the two checks after it require both values to
            // be positive, so a zero never also reads as implausible.
            if (probe.MaxCll <= 0 || probe.MaxFall <= 0)
                result.Add(Make(
                    "hdr.metadata_zero",
                    "hdr_metadata_zero",
                    $"HDR10 content-light-level metadata is present but reads zero (MaxCLL {probe.MaxCll}, MaxFALL {probe.MaxFall} cd/m2). A zero MaxCLL/MaxFALL is a buggy-encoder signature; many consumer displays read it as 'no HDR' and disable PQ tone-mapping, flattening the grade.",
                    startMs, endMs, startFrame, endFrame, startTimecode, endTimecode));

            // Strictly greater: equal MaxFALL and MaxCLL pass.
            if (probe.MaxFall > 0 && probe.MaxCll > 0 && probe.MaxFall > probe.MaxCll)
                result.Add(Make(
                    "hdr.metadata_implausible",
                    "hdr_metadata_implausible",
                    $"HDR10 MaxFALL ({probe.MaxFall} cd/m2) exceeds MaxCLL ({probe.MaxCll} cd/m2). MaxFALL is a frame-average and MaxCLL is the single brightest pixel, so the average can never exceed the peak -- the static metadata is internally inconsistent and was almost certainly mis-generated.",
                    startMs, endMs, startFrame, endFrame, startTimecode, endTimecode));

            // Runs only when a positive mastering peak is declared; e.g. MaxCLL 1200 against a
            // 1000 cd/m2 display fires.
            if (probe.HasMasteringDisplay && probe.MasteringMaxLuminanceCdM2 > 0 && probe.MaxCll > 0
                && probe.MaxCll > probe.MasteringMaxLuminanceCdM2)
                result.Add(Make(
                    "hdr.metadata_exceeds_mastering",
                    "hdr_metadata_exceeds_mastering",
                    $"HDR10 MaxCLL ({probe.MaxCll} cd/m2) exceeds the declared mastering-display peak ({probe.MasteringMaxLuminanceCdM2:0} cd/m2). Content cannot be brighter than the display it was graded on; one of the two tags is wrong and downstream tone-mapping will key off a false ceiling.",
                    startMs, endMs, startFrame, endFrame, startTimecode, endTimecode));
        }

        return result;
    }

    /// <summary>
    /// Whole-asset events carry full confidence and no thumbnail, since they come from metadata
    /// rather than a frame.
    /// </summary>
    private static QcEvent Make(string checkId, string className, string description,
                                long startMs, long endMs, int startFrame, int endFrame,
                                string? startTimecode, string? endTimecode)
        => new()
        {
            CheckId           = checkId,
            CheckName         = QcSeverityMap.LabelForClass(className),
            ClassName         = className,
            Severity          = QcSeverityMap.ForClass(className),
            StartMs           = startMs,
            EndMs             = endMs,
            StartFrame        = startFrame,
            EndFrame          = endFrame,
            StartTimecode     = startTimecode,
            EndTimecode       = endTimecode,
            PeakConfidence    = 1f,
            AvgConfidence     = 1f,
            Description       = description,
            ThumbnailBase64   = "",
            PrecededByEdit    = false,
        };
}
