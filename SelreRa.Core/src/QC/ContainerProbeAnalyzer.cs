using SelreRa.Core.Decode;
using SelreRa.Core.Reports;

namespace SelreRa.Core.QC;

/// <summary>
/// Container-metadata sanity checks over the stream-level facts ffprobe reports:
/// <see cref="MediaProbeResult.ColorRange"/>,
/// <see cref="MediaProbeResult.FieldOrder"/>, <see cref="MediaProbeResult.ParH"/>
/// / <see cref="MediaProbeResult.ParV"/>, <see cref="MediaProbeResult.DisplayAspectRatio"/>,
/// and the color primaries / matrix tags.
///
/// <para>
/// <b>Why a dedicated analyzer.</b> These tags are written by the wrapper / muxer,
/// not read off the picture: a picture-frame check cannot detect a color-range
/// mis-tag because the picture is byte-identical under both interpretations.
/// </para>
///
/// <para>
/// <b>HDR gating.</b> The color-tag checks run only when the stream's
/// <see cref="MediaProbeResult.IsHdr"/> is false; HDR streams skip them.
/// </para>
///
/// <para>
/// <b>Capability dependency:</b> all checks read ffprobe-derived fields the muxer
/// left stamped (<c>color_range</c>, <c>color_primaries</c>, <c>color_matrix</c>,
/// <c>field_order</c>, <c>sar</c>). When the probe is missing or carries an error,
/// the analyzer returns an empty event list.
/// </para>
/// </summary>
public static class ContainerProbeAnalyzer
{
    /// <summary>
    /// Raster width at or above which a stream is treated as HD for the range-tag,
    /// PAR and SD-color-tag checks.
    /// </summary>
    private const int HdRasterGatePx = 1280;

    /// <summary>
    /// Returns a fresh event list for the probe. Empty when the analyzer is disabled,
    /// no enabled check fires, or the probe is missing or errored.
    ///
    /// <para>
    /// <see cref="AnalysisOptions"/>.<c>ContainerProbeEnabled</c> switches the whole
    /// run off; the per-check fields <c>ContainerCheckRangeMistag</c>,
    /// <c>ContainerCheckFieldOrderLie</c>, <c>ContainerCheckParLie</c>, and
    /// <c>ContainerCheckColorTags</c> switch individual sub-checks off.
    /// </para>
    ///
    /// <para>
    /// Every event spans the whole clip: from 0 ms / frame 0 to the duration and the
    /// frame count derived from it and <paramref name="fps"/>. The caller's timecodes
    /// are passed through as given.
    /// </para>
    /// </summary>
    public static IReadOnlyList<QcEvent> Run(
        AnalysisOptions options,
        MediaProbeResult? probe,
        int sourceWidth,
        long durationMs,
        double fps,
        string? startTimecode,
        string? endTimecode)
    {
        // The checks run in this order: disabled switch, missing probe, then probe error. Each
        // returns the shared empty array rather than a new list.
        if (!options.ContainerProbeEnabled) return Array.Empty<QcEvent>();
        if (probe is null) return Array.Empty<QcEvent>();
        if (!string.IsNullOrEmpty(probe.Error))
        {
            // An Error string in the result means the probe CLI wasn't available
            // or the clip was unreadable; nothing can be checked.
            System.Console.WriteLine("[ContainerProbeAnalyzer] Skipping: probe carries error: " + probe.Error);
            return Array.Empty<QcEvent>();
        }

        var events = new List<QcEvent>();
        var startMs = 0L;
        // The end is at least 1 ms, so a clip with zero duration still spans a non-empty range.
        var endMs = Math.Max(1L, durationMs);
        var startFrame = 0;
        // For example, 10,000 ms at 23.976 fps is 239.76, which rounds to 240. The fps is floored
        // at 0.001 and the result at 1 frame.
        var endFrame = Math.Max(1, (int)Math.Round((durationMs / 1000.0) * Math.Max(0.001, fps)));

        // Range-mistag (color_range=pc on HD). Tag is the channel here — the
        // muxer wrote it, not the picture. Narrower rasters are excluded.
        bool wideEnough = sourceWidth >= HdRasterGatePx;
        // The comparison ignores case, and only "full" fires. A null, "tv" or any other value does
        // not.
        if (options.ContainerCheckRangeMistag && wideEnough &&
            string.Equals(probe.ColorRange, "full", StringComparison.OrdinalIgnoreCase))
        {
            events.Add(MakeContainerEvent(
                checkId: "container.range_mistag",
                className: "container_range_mistag",
                description: $"Color range tag is 'full' (color_range=pc) on a {sourceWidth}-px wide raster. HD broadcast deliveries are " +
                             "limited-range (color_range=tv) per SMPTE; a 'full' tag on HD content is almost always a Premiere export mis-tag, and an interpreter that honors the tag will expand the limited values into illegal levels.",
                startMs, endMs, startFrame, endFrame, startTimecode, endTimecode));
            // One event per clip — the tag is per-stream.
        }

        // Field-order tag-lie: the stream is tagged interlaced. Tag-only — no
        // per-frame check of whether the picture really is interlaced.
        if (options.ContainerCheckFieldOrderLie && probe.IsInterlaced)
        {
            // This check has no width gate, so it fires on interlaced tags at any raster size.
            events.Add(MakeContainerEvent(
                checkId: "container.field_order_lie",
                className: "container_field_order_lie",
                description: "field_order='" + probe.FieldOrder + "' — tagged interlaced. Most modern ProRes / H.264 deliveries are progressive; an interlaced tag on what is actually progressive content (common after editorial conform that re-tagged without re-encoding) causes downstream deinterlacers to introduce combing. TAG-ONLY check this slice — re-verify against ffmpeg idet for ground-truth field detection.",
                startMs, endMs, startFrame, endFrame, startTimecode, endTimecode));
        }

        // PAR-lie on HD: an HD raster should be square-pixel (1:1 SAR); a
        // non-square PAR makes displays stretch the image.
        if (options.ContainerCheckParLie && wideEnough &&
            probe.ParH != probe.ParV)
        {
            // ParH and ParV are compared as given. Any equal pair counts as square and does not
            // fire.
            events.Add(MakeContainerEvent(
                checkId: "container.par_lie",
                className: "container_par_lie",
                description: $"Sample Aspect Ratio is {probe.ParH}:{probe.ParV} on a {sourceWidth}-px wide raster. HD content acquired " +
                             "square-pixel; non-square PAR on an HD raster is almost always an SD-anamorphic value mistakenly stamped on an HD container during conform. Display rendering will stretch the image per the PAR tag (DAR " +
                             (probe.DisplayAspectRatio.Length > 0 ? probe.DisplayAspectRatio : "computed-from-PAR") + ").",
                startMs, endMs, startFrame, endFrame, startTimecode, endTimecode));
        }

        // Color-tags coherence, SDR streams only (IsHdr=false). Three sub-checks
        // share the master switch (ContainerCheckColorTags):
        //
        //   1. SD-tagged on HD raster: primaries or matrix signal BT.601 on an
        //      HD-wide raster.
        //   2. Family mismatch: primaries and matrix belong to different
        //      families (601 / 709 / 2020), which shifts chroma on decode.
        //   3. Undefined primaries: color_primaries is absent / 'unknown' /
        //      'unspecified', so downstream tools must guess the color space.
        if (options.ContainerCheckColorTags && !probe.IsHdr)
        {
            // Both tags go through the same normalization, so "BT709 " and "bt709" map to the same
            // family.
            string primariesFamily = ColorFamily(probe.ColorPrimaries);
            string matrixFamily = ColorFamily(probe.ColorMatrix);

            // 1. SD tag on HD raster. Fires when either primaries or matrix is BT.601;
            //    the description names both tags.
            if (wideEnough && (primariesFamily == "601" || matrixFamily == "601"))
            {
                // Only this sub-check is gated on width. The mismatch and undefined checks apply
                // to every raster.
                events.Add(MakeContainerEvent(
                    checkId: "container.color_sd_tag_on_hd",
                    className: "container_color_sd_tag",
                    description: $"SD color tag on an HD raster: primaries='{probe.ColorPrimaries}', " +
                                 $"matrix='{probe.ColorMatrix}' on a {sourceWidth}-px wide picture. HD acquires " +
                                 "BT.709 (UHD BT.2020); a BT.601 tag here is a conform mistag and a BT.709 interpreter renders shifted colors.",
                    startMs, endMs, startFrame, endFrame, startTimecode, endTimecode));
            }

            // 2. Primaries / matrix family mismatch. Both sides must be recognized
            //    tags; the unspecified case is the third sub-check below.
            if (primariesFamily.Length > 0 && matrixFamily.Length > 0 &&
                primariesFamily != matrixFamily)
            {
                // For example, primaries bt709 with matrix smpte170m gives 709 against 601 and
                // fires. One clip can raise several of these events together.
                events.Add(MakeContainerEvent(
                    checkId: "container.color_matrix_mismatch",
                    className: "container_color_matrix_mismatch",
                    description: $"Color matrix does not match primaries: primaries='{probe.ColorPrimaries}' " +
                                 $"(BT.{primariesFamily}) but matrix='{probe.ColorMatrix}' (BT.{matrixFamily}). The YCbCr " +
                                 "matrix should follow the primaries family; a mismatch shifts chroma on decode.",
                    startMs, endMs, startFrame, endFrame, startTimecode, endTimecode));
            }

            // 3. UNSPECIFIED primaries.
            string colorPrimariesLower = (probe.ColorPrimaries ?? "").Trim().ToLowerInvariant();
            // Only empty, "unknown" and "unspecified" fire. An unrecognized but non-empty tag
            // fires nothing here.
            if (colorPrimariesLower.Length == 0 ||
                colorPrimariesLower == "unknown" ||
                colorPrimariesLower == "unspecified")
            {
                events.Add(MakeContainerEvent(
                    checkId: "container.color_undefined",
                    className: "container_color_undefined",
                    description: $"Color primaries are not signaled (primaries='{probe.ColorPrimaries}'). " +
                                  "Downstream tools must guess the color space (typically BT.709 for HD, BT.601 for SD); tag the delivery explicitly to remove the ambiguity.",
                    startMs, endMs, startFrame, endFrame, startTimecode, endTimecode));
            }
        }

        // A new list is built on every call, so callers may change it.
        return events;
    }

    /// <summary>
    /// Maps an ffprobe color tag to its family: "709" (bt709, smpte240m), "2020"
    /// (bt2020 variants) or "601" (smpte170m, bt470m, bt470bg, smpte-c, fcc).
    /// Returns the empty string when the tag is missing or not recognized — the
    /// caller treats unrecognized and absent tags identically.
    /// </summary>
    private static string ColorFamily(string? tag)
    {
        // Tags are trimmed and lower-cased before matching, so case and padding do not affect the
        // result.
        switch ((tag ?? "").Trim().ToLowerInvariant())
        {
            case "bt709":
            case "smpte240m":
                return "709";
            case "bt2020-10":
            case "bt2020-12":
            case "bt2020":
            case "bt2020nc":
            case "bt2020c":
                return "2020";
            case "smpte170m":
            case "bt470m":
            case "bt470bg":
            case "smpte-c":
            case "fcc":
                return "601";
            default:
                // Absent and unrecognized tags both map to the empty string. The mismatch check
                // skips the empty string.
                return "";
        }
    }

    /// <summary>
    /// Builds a container event, resolving the per-class display label and severity from
    /// <c>QcSeverityMap</c>.
    /// </summary>
    private static QcEvent MakeContainerEvent(
        string checkId, string className, string description,
        long startMs, long endMs, int startFrame, int endFrame,
        string? startTimecode, string? endTimecode)
    {
        // Confidence is always 1 and no thumbnail is attached. The event comes from a stream tag,
        // not from a measured frame.
        return new QcEvent
        {
            CheckId = checkId,
            CheckName = QcSeverityMap.LabelForClass(className),
            ClassName = className,
            Severity = QcSeverityMap.ForClass(className),
            StartMs = startMs,
            EndMs = endMs,
            StartFrame = startFrame,
            EndFrame = endFrame,
            StartTimecode = startTimecode!,
            EndTimecode = endTimecode!,
            PeakConfidence = 1.0f,
            AvgConfidence = 1.0f,
            Description = description,
            ThumbnailBase64 = "",
            PrecededByEdit = false,
        };
    }
}
