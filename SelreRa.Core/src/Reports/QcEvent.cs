namespace SelreRa.Core.Reports;

/// <summary>
/// A single QC finding expressed in time coordinates (milliseconds from
/// start of file) suitable for rendering into timeline-based UIs or an exported report.
/// One <see cref="QcEvent"/> per flagged segment, with peak/avg confidence
/// aggregated across the segment.
///
/// CheckId is the machine-readable identifier (e.g. "bar_nvenc_bt2020", "audio_dropout")
/// suitable for downstream grep/filter; CheckName is the human section heading
/// (e.g. "Bar-checker (NVENC BT.2020)", "Audio dropout"); ClassName is the
/// human-readable event class name.
///
/// Positions are measured from the start of the working file.
/// </summary>
public sealed record QcEvent
{
    /// <summary>Stable, grep-able identifier for the check, e.g. "bar_nvenc_bt2020".</summary>
    public string CheckId { get; init; } = "";

    /// <summary>Human-readable check name for the section heading, e.g. "Bar-checker (NVENC BT.2020)".</summary>
    public string CheckName { get; init; } = "";

    /// <summary>Event class name, human-readable, e.g. "NVENC_ringing".</summary>
    public string ClassName { get; init; } = "";

    /// <summary>Segment start, ms from file start.</summary>
    public long StartMs { get; init; }

    /// <summary>Segment end, ms from file start.</summary>
    public long EndMs { get; init; }

    /// <summary>Segment duration, ms. Convenience = EndMs − StartMs.</summary>
    public long DurationMs => EndMs - StartMs;

    /// <summary>Display string for the segment start.</summary>
    public string StartTimecode { get; init; } = "";

    /// <summary>Display string for the segment end.</summary>
    public string EndTimecode { get; init; } = "";

    /// <summary>Frame index within the file at segment start.</summary>
    public int StartFrame { get; init; }

    /// <summary>Frame index at segment end.</summary>
    public int EndFrame { get; init; }

    /// <summary>Maximum classifier confidence observed anywhere in the segment (0..1).</summary>
    public float PeakConfidence { get; init; }

    /// <summary>Mean classifier confidence across the segment (0..1).</summary>
    public float AvgConfidence { get; init; }

    /// <summary>Severity classification of the segment.</summary>
    public QC.QcSeverity Severity { get; init; }

    /// <summary>Human-readable description ("Bar contamination", "Double edit", &amp;c).</summary>
    public string Description { get; init; } = "";

    /// <summary>Optional base64 thumbnail image; empty when none was captured.</summary>
    public string ThumbnailBase64 { get; init; } = "";

    /// <summary>True when the event was preceded by an edit.</summary>
    public bool PrecededByEdit { get; init; }

    // MARK: Box analytics — populated only for the per-file Blanking check.
    // Null on every other QC event.

    /// <summary>Active-picture box for this segment.</summary>
    public Tiling.TileBox? TileBox { get; init; }

    /// <summary>Active picture width for this segment.</summary>
    public int? ActivePictureWidth { get; init; }

    /// <summary>Active picture height, <see cref="ActivePictureWidth"/></summary>
    public int? ActivePictureHeight { get; init; }

    /// <summary>Active picture ratio, fraction</summary>
    public double? ActivePictureAr { get; init; }

    /// <summary>Nearest standard preset name, for standard presets like 16:9, 4:3, etc.</summary>
    public string ArPresetMatch { get; init; } = "";

    /// <summary>Whether this segment came from asymmetric or symmetric detection computation</summary>
    public bool? IsAsymmetricBlankingComputation { get; init; }

    /// <summary>How many segments had this close AR and boxes</summary>
    public int? OccurrenceCount { get; init; }

    /// <summary>Whichever edge holds the active picture.</summary>
    public string BlankingEdge { get; init; } = "";

    /// <summary>Top edge active picture margin, also means bottom edge of the part that has been 'blanked'</summary>
    public int? BlankingDetMarginTop { get; init; }
    /// <summary>Bottom <see cref="BlankingDetMarginTop"/></summary>
    public int? BlankingDetMarginBottom { get; init; }
    /// <summary>Left <see cref="BlankingDetMarginTop"/></summary>
    public int? BlankingDetMarginLeft { get; init; }
    /// <summary>Right <see cref="BlankingDetMarginTop"/></summary>
    public int? BlankingDetMarginRight { get; init; }
}
