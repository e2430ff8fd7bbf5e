/*
 * Turns QC measurements into report events and groups them for the report. BuildFramingEvents
 * compares each framing segment and excursion with the program's dominant framing and its own
 * centering. BuildBlankingEvent maps one blanking run report to one event, and uses
 * ComputeActivePicture to add the active picture size and aspect ratio. PartitionByDomain then
 * buckets every event by the domain that DomainForCheckId takes from its check id prefix. The rest
 * are stateless helpers for JPEG thumbnails, progress reporting with a time estimate, and
 * confidence thresholds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using SelreRa.Core.Decode;
using SelreRa.Core.Imaging;
using SelreRa.Core.Inference;
using SelreRa.Core.Reports;
using Microsoft.ML.OnnxRuntime;

namespace SelreRa.Core.QC
{
    /// <summary>
    /// Orchestrates video QC and maps check results to report events.
    /// </summary>
    public sealed partial class QcRunner
    {
        // ---- framing event helpers ----
        internal static List<Reports.QcEvent> BuildFramingEvents(
            IReadOnlyList<FramingSegment> segments,
            IReadOnlyList<FramingSegment> excursions,
            AnalysisOptions options,
            int videoW, int videoH, double fps)
        {
            // The result list is also what is returned early, so a program with no dominant
            // framing yields no framing events and no off-center events.
            var events = new List<Reports.QcEvent>();
            // Every framing comparison below treats a pixel difference at or below this tolerance
            // as a match, and only a strictly larger one as a deviation.
            int framingTol = options.BlankingFramingTolerancePx;
            // Every later comparison is made against this dominant framing, so a null result ends
            // the method before anything else runs.
            var dominant = FramingTracker.Dominant(segments, framingTol);
            if (dominant == null) return events;

            // Frame duration in milliseconds, with fps clamped so it can never divide by zero; at
            // 25 fps this is 40 ms.
            double frameMs = 1000d / Math.Max(0.001, fps);

            // A segment counts toward the majority only when all four bars are within tolerance of
            // the dominant framing.
            bool MatchesDominant(FramingSegment s) =>
                Math.Abs(s.Top - dominant.Top) <= framingTol
                && Math.Abs(s.Bottom - dominant.Bottom) <= framingTol
                && Math.Abs(s.Left - dominant.Left) <= framingTol
                && Math.Abs(s.Right - dominant.Right) <= framingTol;

            // The numerator of the "% of frames" figure counts only regular segments that match,
            // never excursions.
            int majorityFrames = segments.Where(MatchesDominant).Sum(s => s.Frames);
            // The denominator counts excursion frames as well; for example 900 matching of 1000
            // segment frames plus 100 excursion frames gives 900/1100, shown as 82%.
            int coveredFrames = segments.Sum(s => s.Frames) + excursions.Sum(s => s.Frames);

            // Bar sizes in the fixed order top/bottom then left/right, used for both the segment
            // and the dominant framing in descriptions.
            static string Bars(FramingSegment s) => $"{s.Top}/{s.Bottom} top/bottom, {s.Left}/{s.Right} left/right";
            // Removes duplicate edge names and puts them in canonical Top, Bottom, Left, Right
            // order; for example Left, Top, Top, Bottom becomes "Top+Bottom+Left".
            static string EdgeList(IEnumerable<string> edges)
            {
                var set = new HashSet<string>(edges);
                return string.Join("+", new[] { "Top", "Bottom", "Left", "Right" }.Where(set.Contains));
            }

            (List<string> notes, List<string> edges)? CenteringDeviations(FramingSegment s)
            {
                // Compares each bar with its opposite bar instead of with the dominant framing;
                // with tolerance 2, a 60px top and 64px bottom differ by 4 and are flagged, and
                // both edges of the pair are reported.
                var notes = new List<string>();
                var offEdges = new List<string>();
                if (Math.Abs(s.Top - s.Bottom) > framingTol)
                {
                    notes.Add($"top bar {s.Top}px vs bottom bar {s.Bottom}px");
                    offEdges.Add("Top");
                    offEdges.Add("Bottom");
                }
                if (Math.Abs(s.Left - s.Right) > framingTol)
                {
                    notes.Add($"left bar {s.Left}px vs right bar {s.Right}px");
                    offEdges.Add("Left");
                    offEdges.Add("Right");
                }
                // Null means the picture is centered on both axes within tolerance.
                if (notes.Count == 0) return null;
                return (notes, offEdges);
            }

            // Holds the segments whose centering problem was folded into a framing event, so that
            // the off-center pass below does not report them twice.
            var coveredBySegment = new HashSet<FramingSegment>();
            // Segments and excursions are merged and ordered by start frame so that framing events
            // come out in timeline order.
            foreach (var seg in segments.Concat(excursions).OrderBy(x => x.StartFrame))
            {
                // Cmp appends one note and one edge name for each bar that differs from the
                // dominant framing by more than the tolerance, and records whether this segment's
                // bar is larger or smaller.
                var diff = new List<string>();
                var edges = new List<string>();
                void Cmp(string name, int value, int dom)
                {
                    int delta = value - dom;
                    if (Math.Abs(delta) > framingTol)
                    {
                        // For example Top 80 against a dominant 60 gives "Top 80px vs 60px (that's
                        // 20px larger)".
                        diff.Add($"{name} {value}px vs {dom}px (that's {Math.Abs(delta)}px {(delta > 0 ? "larger" : "smaller")})");
                        edges.Add(name);
                    }
                }
                Cmp("Top", seg.Top, dominant.Top);
                Cmp("Bottom", seg.Bottom, dominant.Bottom);
                Cmp("Left", seg.Left, dominant.Left);
                Cmp("Right", seg.Right, dominant.Right);
                // A segment with no edge difference gets no framing event, but it can still get an
                // off-center event in the second loop.
                if (diff.Count == 0) continue;

                // A brief, unstable spell whose framing is only slightly off is
                // classifier flicker, not a real excursion - skip it.
                bool reportable = seg.Stable
                    || seg.Frames >= Math.Max(2, (int)Math.Ceiling(options.BlankingFramingMinSegmentSeconds * Math.Max(0.001, fps) / 2d))
                    || Math.Abs(seg.Top - dominant.Top) > 4 * framingTol
                    || Math.Abs(seg.Bottom - dominant.Bottom) > 4 * framingTol
                    || Math.Abs(seg.Left - dominant.Left) > 4 * framingTol
                    || Math.Abs(seg.Right - dominant.Right) > 4 * framingTol;
                // A segment is reported if it is stable, if it is long enough, or if any edge is
                // off by more than four tolerances. Long enough means at least max(2,
                // ceil(minSeconds*fps/2)) frames; at 0.5 s and 25 fps that is ceil(6.25) = 7
                // frames.
                if (!reportable) continue;

                // Only the unstable wording handles the singular "frame" and notes that the spell
                // is shorter than the minimum segment length.
                string lengthNote = seg.Stable
                    ? $"for {seg.Frames} frames"
                    : $"for {seg.Frames} frame{(seg.Frames == 1 ? "" : "s")} (shorter than {options.BlankingFramingMinSegmentSeconds:0.##} s)";

                // Segments (not excursions) are also checked for centering; the
                // result is folded into this event instead of a separate one.
                var centering = segments.Contains(seg) ? CenteringDeviations(seg) : null;
                // Marked only when a centering problem was actually found, so centered segments
                // are never added to the skip set.
                if (centering != null) coveredBySegment.Add(seg);

                // EndFrame is inclusive, so the end time uses EndFrame+1. Frames 100 to 149 at 25
                // fps span 4000 to 6000 ms, and the (long) cast truncates fractional milliseconds.
                events.Add(new Reports.QcEvent
                {
                    CheckId = "blanking.framing",
                    CheckName = "Blanking Framing",
                    ClassName = "unexpected_blanking",
                    Severity = QcSeverity.Error,
                    StartMs = (long)(seg.StartFrame * frameMs),
                    EndMs = (long)((seg.EndFrame + 1) * frameMs),
                    StartFrame = seg.StartFrame,
                    EndFrame = seg.EndFrame,
                    StartTimecode = TimecodeFormatter.FromMs(seg.StartFrame * frameMs, fps).ToString(),
                    EndTimecode = TimecodeFormatter.FromMs((seg.EndFrame + 1) * frameMs, fps).ToString(),
                    PeakConfidence = 1f,
                    AvgConfidence = 1f,
                    Description = $"Framing departs from the program's own " +
                                  $"{lengthNote}: bars here {Bars(seg)}; for most of the program " +
                                  $"({100.0 * majorityFrames / Math.Max(1, coveredFrames):0}% of frames) {Bars(dominant)}. " +
                                  $"Difference: {string.Join(", ", diff)}. Active picture here ~{seg.ActiveWidth}x{seg.ActiveHeight}px" +
                                  $"{(seg.AspectRatio > 0 ? $" ({seg.AspectRatio:0.00}:1)" : "")}" +
                                  $", usual ~{dominant.ActiveWidth}x{dominant.ActiveHeight}px." +
                                  (centering != null ? " The active picture is also not centered here: " + string.Join("; ", centering.Value.Item1) + "." : ""),
                    BlankingEdge = centering == null ? string.Join("+", edges) : EdgeList(edges.Concat(centering.Value.Item2)),
                    BlankingDetMarginTop = seg.Top,
                    BlankingDetMarginBottom = seg.Bottom,
                    BlankingDetMarginLeft = seg.Left,
                    BlankingDetMarginRight = seg.Right,
                    ActivePictureWidth = seg.ActiveWidth,
                    ActivePictureHeight = seg.ActiveHeight,
                    ActivePictureAr = seg.AspectRatio > 0 ? seg.AspectRatio : null
                });
            }

            // A segment already reported as wrong framing doesn't also get an
            // off-center event: one QC event per failure.
            foreach (var seg in segments)
            {
                // Skips segments whose centering was already reported inside a framing event.
                if (coveredBySegment.Contains(seg)) continue;
                // Segments that matched the dominant framing, or that failed the reportable test,
                // are still checked for centering here; excursions are not.
                var centering = CenteringDeviations(seg);
                if (centering == null) continue;
                // Same timing and geometry fields as the framing event, but the edge list comes
                // only from the centering pairs, which are already in Top, Bottom, Left, Right
                // order.
                events.Add(new Reports.QcEvent
                {
                    CheckId = "blanking.off_centre",
                    CheckName = "Blanking Off-center",
                    ClassName = "unexpected_blanking",
                    Severity = QcSeverity.Error,
                    StartMs = (long)(seg.StartFrame * frameMs),
                    EndMs = (long)((seg.EndFrame + 1) * frameMs),
                    StartFrame = seg.StartFrame,
                    EndFrame = seg.EndFrame,
                    StartTimecode = TimecodeFormatter.FromMs(seg.StartFrame * frameMs, fps).ToString(),
                    EndTimecode = TimecodeFormatter.FromMs((seg.EndFrame + 1) * frameMs, fps).ToString(),
                    PeakConfidence = 1f,
                    AvgConfidence = 1f,
                    Description = $"The active picture is not centered for {seg.Frames} frames: {string.Join("; ", centering.Value.Item1)}.",
                    BlankingEdge = string.Join("+", centering.Value.Item2),
                    BlankingDetMarginTop = seg.Top,
                    BlankingDetMarginBottom = seg.Bottom,
                    BlankingDetMarginLeft = seg.Left,
                    BlankingDetMarginRight = seg.Right,
                    ActivePictureWidth = seg.ActiveWidth,
                    ActivePictureHeight = seg.ActiveHeight,
                    ActivePictureAr = seg.AspectRatio > 0 ? seg.AspectRatio : null
                });
            }
            // Framing events come first in timeline order, followed by off-center events in
            // segment order.
            return events;
        }

        // ---- blanking result -> event mapping ----
        internal static Reports.QcEvent BuildBlankingEvent(
            BlankingRunReport report,
            HashSet<int> sceneCuts,
            double fps,
            int videoW,
            int videoH,
            (int top, int bottom, int left, int right)? declaredBars = null)
        {
            // A reference-mismatch advisory is reported on its own, not as a
            // blanking error.
            if (report.IsReferenceAdvisory)
            {
                // Positive when the measured edge lies past the reference value, negative when it
                // lies short of it; the sign is written out explicitly in the description.
                int delta = report.DetectedAtStart - report.ReferencePx;
                // Returns at once, without scene-cut, active picture or edge margin data, because
                // an advisory is not a geometry violation.
                return new Reports.QcEvent
                {
                    CheckId = "blanking.reference",
                    CheckName = $"Blanking Reference ({report.Edge})",
                    ClassName = "blanking_reference_advisory",
                    Severity = report.Severity,
                    StartMs = report.StartMs,
                    EndMs = report.EndMs,
                    StartFrame = report.StartFrameIndex,
                    EndFrame = report.EndFrameIndex,
                    StartTimecode = report.StartTimecode,
                    EndTimecode = report.EndTimecode,
                    PeakConfidence = 1f,
                    AvgConfidence = 1f,
                    Description = $"Blanking {report.Edge} reference advisory: the program's measured " +
                                  $"content edge sits at {report.DetectedAtStart} but the reference is {report.ReferencePx} " +
                                  $"({(delta >= 0 ? "+" : "")}{delta}px, " +
                                  $"tolerance {report.TolerancePx}px). Probable reference/geometry " +
                                  $"mismatch or soft transfer edge on low-fidelity material - consider " +
                                  $"applying the measured edge as the reference, or widening the " +
                                  $"blanking/fringe tolerance for this master.",
                    PrecededByEdit = false,
                    ThumbnailBase64 = ""
                };
            }

            // Marks the event as preceded by an edit only when a scene cut falls exactly on the
            // report's first frame.
            bool isCut = sceneCuts.Contains(report.StartFrameIndex);
            // Clamped at zero, so a report whose end is before its start shows 0.00s.
            double durationSec = Math.Max(0, report.EndMs - report.StartMs) / 1000d;
            // Default wording. The branches below replace or extend it in a fixed order: the
            // multi-edge text, then the fringe or recession text, then the active picture hint,
            // then the unexpected-bar text, which replaces everything before it.
            string description =
                $"Blanking {report.Edge} edge deviation: " +
                $"detected {report.DetectedAtStart} (ref {report.ReferencePx}, " +
                $"peak deviation {report.PeakDeviationPx}px, tolerance {report.TolerancePx}px). " +
                $"Duration: {durationSec:F2}s.";

            // A report spanning several edges reads as one event on N edges,
            // not N events that look like separate defects.
            if (report.Parts is { Count: > 1 } && !report.IsUnexpectedBar)
            {
                // Lists each part's edge, detected position and peak deviation; a repeated fringe
                // or repeated recession below replaces this text again.
                description =
                    $"Blanking {report.Edge} edge deviation, one event on {report.Parts.Count} edges: " +
                    $"{string.Join("; ", report.Parts.Select(p => $"{p.Edge.ToLowerInvariant()} detected {p.DetectedAtStart} (peak deviation {p.PeakDeviationPx}px)"))}. " +
                    $"Tolerance {report.TolerancePx}px. Duration: {durationSec:F2}s.";
            }
            // A fringe seen more than once gets a full summary of recurrences and total deviant
            // time, while a single fringe only has a classification note added.
            if (report.IsFringe && report.OccurrenceCount > 1)
            {
                // AggregateDeviantMs is the summed deviant time, which can be shorter than the
                // span from StartTimecode to EndTimecode.
                double aggSec = report.AggregateDeviantMs / 1000d;
                description =
                    $"Blanking {report.Edge} edge fringe: {report.OccurrenceCount} recurrences " +
                    $"of a {report.PeakDeviationPx}px deviation (detected {report.DetectedAtStart}, " +
                    $"ref {report.ReferencePx}, tolerance {report.TolerancePx}px) between {report.StartTimecode} and {report.EndTimecode}; total deviant time {aggSec:F2}s. " +
                    $"Bar beyond the detected edge stayed clean throughout - " +
                    $"classified as soft-edge fringe (SMPTE RP 187 clean-aperture class), " +
                    $"not content escaping into the matte.";
            }
            else if (report.IsFringe)
            {
                // Appended to the default or multi-edge text, so the measured numbers stay in the
                // description.
                description += " Classified: edge fringe (deviation within fringe tolerance; " +
                               "bar beyond the detected edge is clean - SMPTE RP 187 clean-aperture class).";
            }
            else if (report.IsTransientRecession && report.OccurrenceCount > 1)
            {
                // Recession summaries give the MinDetected..MaxDetected range, because the
                // recessions can stop at different positions.
                double aggSec = report.AggregateDeviantMs / 1000d;
                description =
                    $"Blanking {report.Edge} transient recessions: {report.OccurrenceCount} short " +
                    $"inward recessions (detected {report.MinDetected}..{report.MaxDetected}, " +
                    $"ref {report.ReferencePx}, worst deviation {report.PeakDeviationPx}px) between {report.StartTimecode} and {report.EndTimecode}; total deviant time {aggSec:F2}s. " +
                    $"Each shorter than the inward persistence threshold - " +
                    $"dark-scene / vignette recession candidates, not a persistent AR change.";
            }
            else if (report.IsTransientRecession)
            {
                // Single recessions keep the base text and add only the classification.
                description += " Classified: transient inward recession (shorter than the inward " +
                               "persistence threshold) - dark-scene / vignette candidate, not a " +
                               "persistent AR change.";
            }

            // The hint describes the active picture geometry and is appended after any
            // classification text.
            var ap = ComputeActivePicture(report, videoW, videoH, declaredBars);
            // An empty or null hint, including when ComputeActivePicture returns null, adds
            // nothing.
            if (!string.IsNullOrEmpty(ap?.HintText)) description += " " + ap.HintText;

            // The unexpected-bar wording replaces the whole description, including the active
            // picture hint, but the geometry fields on the event are still filled from ap.
            if (report.IsUnexpectedBar)
            {
                if (report.Parts is { Count: > 1 })
                {
                    // For example two parts give "140px top, 140px bottom".
                    string barList = string.Join(", ",
                        report.Parts.Select(pt => $"{pt.PeakDeviationPx}px {pt.Edge.ToLowerInvariant()}"));
                    // A shape label is added only for these exact edge strings; any other
                    // combination gets no label.
                    string kind = report.Edge switch
                    {
                        "Top+Bottom" => ", a letterbox",
                        "Left+Right" => ", a pillarbox",
                        "Top+Bottom+Left+Right" => ", a windowbox",
                        _ => ""
                    };
                    description = $"Unexpected blanking: consistent bars were measured across the " +
                                  $"program ({barList}{kind}), but the reference declares no " +
                                  $"blanking on these edges (the picture should fill to the frame " +
                                  $"boundary). Likely mis-framed content -- e.g. a 4:3 pillarbox in " +
                                  $"a full-width master, or an undeclared matte. Set a framing " +
                                  $"reference that expects these bars, or waive if intentional.";
                }
                else
                {
                    description = $"Unexpected blanking: a consistent {report.PeakDeviationPx}px {report.Edge} bar was " +
                                  $"measured across the program, but the reference declares no blanking on this edge " +
                                  $"(the picture should fill to the frame boundary). Likely mis-framed content -- e.g. a " +
                                  $"4:3 pillarbox in a full-width master, or an undeclared matte. Set a framing reference " +
                                  $"that expects this bar, or waive if intentional.";
                }
            }

            string edgeLower = report.Edge.ToLowerInvariant();
            // Check id priority is repeated fringe, then repeated recession, then unexpected bar,
            // then plain; a Top fringe seen three times becomes "blanking.fringe.top", which
            // DomainForCheckId maps to Picture.
            string checkId = report.IsFringe && report.OccurrenceCount > 1
                ? $"blanking.fringe.{edgeLower}"
                : report.IsTransientRecession && report.OccurrenceCount > 1
                    ? $"blanking.recession.{edgeLower}"
                    : report.IsUnexpectedBar
                        ? $"blanking.unexpected.{edgeLower}"
                        : $"blanking.{edgeLower}";

            // Measured per-edge detected positions.
            int? bmT = null, bmB = null, bmL = null, bmR = null;
            // Per-edge detections are used as they are whenever the report has any.
            if (report.EdgeDetections is { Count: > 0 })
            {
                // Keys other than the four edge names fall through Set's switch and are ignored.
                foreach (var kv in report.EdgeDetections)
                    Set(kv.Key, kv.Value);
            }
            else
            {
                // For multi-edge names ("Top+Bottom" / "Left+Right"), assume
                // symmetric bars (each edge equals the observed bar).
                bool pair = report.Edge.Contains('+');
                // Fallback without per-edge detections: every edge named in the report gets
                // DetectedAtStart.
                foreach (var part in report.Edge.Split('+'))
                {
                    var p = part.Trim();
                    // DetectedAtStart is kept unchanged for Top and Left, and for any single-edge
                    // name.
                    int value = report.DetectedAtStart;
                    // Only in a pair is Bottom or Right converted from a bar size to a position
                    // counted from the top or left; for 1080 rows and a 140px bar, Bottom becomes
                    // 1079 - 140 = 939.
                    if (pair && (p == "Bottom" || p == "Right"))
                    {
                        // Convert bar size to absolute-row detected position
                        var h = videoH;
                        var w = videoW;
                        // The last row or column index is height-1 or width-1, which keeps the
                        // position inclusive like the other edges.
                        value = (p == "Bottom" ? h - 1 : w - 1) - report.DetectedAtStart;
                    }
                    Set(p, value);
                }
            }
            // Local function that writes to the captured margin variables, so each call sets the
            // field for one edge and leaves the others as they were.
            void Set(string edge, int detected)
            {
                switch (edge)
                {
                    case "Top": bmT = detected; break;
                    case "Bottom": bmB = detected; break;
                    case "Left": bmL = detected; break;
                    case "Right": bmR = detected; break;
                }
            }

            // The event name adds Fringe or Recession only for repeated occurrences, and
            // OccurrenceCount is left null unless there was more than one.
            var ev = new Reports.QcEvent
            {
                CheckId = checkId,
                CheckName = report.IsFringe && report.OccurrenceCount > 1
                    ? $"Blanking Fringe {report.Edge}"
                    : report.IsTransientRecession && report.OccurrenceCount > 1
                        ? $"Blanking Recession {report.Edge}"
                        : $"Blanking {report.Edge}",
                ClassName = "blanking_violation",
                Severity = report.Severity,
                StartMs = report.StartMs,
                EndMs = report.EndMs,
                StartFrame = report.StartFrameIndex,
                EndFrame = report.EndFrameIndex,
                StartTimecode = report.StartTimecode,
                EndTimecode = report.EndTimecode,
                PeakConfidence = 1f,
                AvgConfidence = 1f,
                Description = description,
                PrecededByEdit = isCut,
                ThumbnailBase64 = "",
                ActivePictureWidth = ap?.WidthPx,
                ActivePictureHeight = ap?.HeightPx,
                ActivePictureAr = ap?.Ar,
                ArPresetMatch = ap?.PresetLabel,
                IsAsymmetricBlankingComputation = ap?.UsedBothEdges,
                BlankingEdge = report.Edge,
                BlankingDetMarginTop = bmT,
                BlankingDetMarginBottom = bmB,
                BlankingDetMarginLeft = bmL,
                BlankingDetMarginRight = bmR,
                OccurrenceCount = report.OccurrenceCount > 1 ? report.OccurrenceCount : null
            };
            // Exactly one event per report, whatever the number of edges or occurrences.
            return ev;
        }

        // Derives the active picture size and aspect ratio from the measured
        // blanking geometry. Uses both opposing edges when detected, else the
        // declared opposite bar, else assumes symmetric bars. Returns null
        // when the inputs are insufficient.
        internal static ActivePictureResult? ComputeActivePicture(
            BlankingRunReport report,
            int videoW,
            int videoH,
            (int top, int bottom, int left, int right)? declaredBars = null)
        {
            // Zero or negative frame dimensions give no geometry at all.
            if (videoW <= 0 || videoH <= 0) return null;

            // Edge names are matched case-insensitively as substrings, so "Top+Bottom" and "top"
            // are both vertical.
            var edgeLower = report.Edge.ToLowerInvariant();
            bool isVertical = edgeLower.Contains("top") || edgeLower.Contains("bottom");
            bool isHorizontal = edgeLower.Contains("left") || edgeLower.Contains("right");
            // An edge name with none of the four edge words gives no result.
            if (!isVertical && !isHorizontal) return null;

            double width;
            double height;
            string hint = "";
            bool usedBoth = false;

            // A name with both vertical and horizontal words, such as "Top+Bottom+Left+Right", is
            // handled only on the vertical axis.
            if (isVertical)
            {
                // ReadEdge turns missing or negative detections into null.
                int? top = ReadEdge(report.EdgeDetections, "Top");
                int? bottom = ReadEdge(report.EdgeDetections, "Bottom");
                // Both edges are used only when bottom is strictly below top; height is inclusive,
                // so top 139 and bottom 940 give 802 rows.
                if (top.HasValue && bottom.HasValue && bottom.Value > top.Value)
                {
                    width = videoW;
                    height = bottom.Value - top.Value + 1;
                    hint = "";
                    usedBoth = true;
                }
                else if (report.DetectedAtStart > 0)
                {
                    // For a "Top+Bottom" name with no per-edge data this is true, so
                    // DetectedAtStart is read as the top bar.
                    bool isTop = edgeLower.Contains("top");
                    // The opposite bar comes from the declared reference; a missing reference or a
                    // 0 bar sends the code to the symmetric fallback.
                    int other = isTop
                        ? (declaredBars?.bottom ?? 0)
                        : (declaredBars?.top ?? 0);
                    if (other > 0)
                    {
                        // With 1080 rows, a detected top of 140 and a declared bottom bar of 140,
                        // absBottom is 1079 - 140 = 939 and the height is 939 - 140 + 1 = 800.
                        double absTop = isTop ? report.DetectedAtStart : other;
                        double absBottom = isTop ? (videoH - 1.0 - other) : report.DetectedAtStart;
                        width = videoW;
                        height = absBottom - absTop + 1.0;
                        hint = " (other edge at its declared position)";
                    }
                    else
                    {
                        // Turns the detected edge into a bar size. A bottom at row 940 of 1080 is
                        // a 139px bar, which gives 1080 - 278 = 802 rows; a top of 140 gives 800.
                        double h = isTop
                            ? report.DetectedAtStart
                            : (videoH - 1.0 - report.DetectedAtStart);
                        width = videoW;
                        // The clamp keeps a bar past the far edge from making the picture taller
                        // than the frame.
                        height = videoH - 2.0 * Math.Max(0.0, h);
                        hint = " (symmetric assumption)";
                    }
                    // Only the detected-pair branch marks the computation as using both edges.
                    usedBoth = false;
                }
                else
                {
                    // No usable detection on this axis, so no size can be derived.
                    return null;
                }
            }
            else
            {
                // Horizontal mirror of the vertical logic; with 1920 columns and a 240px left bar
                // and no declared right bar, the symmetric width is 1440.
                int? left = ReadEdge(report.EdgeDetections, "Left");
                int? right = ReadEdge(report.EdgeDetections, "Right");
                if (left.HasValue && right.HasValue && right.Value > left.Value)
                {
                    // Inclusive width, so left 240 and right 1679 give 1440 columns.
                    width = right.Value - left.Value + 1;
                    height = videoH;
                    hint = "";
                    usedBoth = true;
                }
                else if (report.DetectedAtStart > 0)
                {
                    bool isLeft = edgeLower.Contains("left");
                    int other = isLeft
                        ? (declaredBars?.right ?? 0)
                        : (declaredBars?.left ?? 0);
                    if (other > 0)
                    {
                        double absLeft = isLeft ? report.DetectedAtStart : other;
                        // absRight is measured from the last column, videoW-1, and the declared
                        // right bar size.
                        double absRight = isLeft ? (videoW - 1.0 - other) : report.DetectedAtStart;
                        width = absRight - absLeft + 1.0;
                        height = videoH;
                        hint = " (other edge at its declared position)";
                    }
                    else
                    {
                        double w = isLeft
                            ? report.DetectedAtStart
                            : (videoW - 1.0 - report.DetectedAtStart);
                        // For example 1920 - 2*240 = 1440, which with 1080 rows gives an AR of
                        // about 1.33.
                        width = videoW - 2.0 * Math.Max(0.0, w);
                        height = videoH;
                        hint = " (symmetric assumption)";
                    }
                    usedBoth = false;
                }
                else
                {
                    return null;
                }
            }

            // Bars covering half the frame or more in the symmetric case, or crossed declared
            // edges, give a zero or negative size and no result.
            if (width <= 0 || height <= 0) return null;
            double ar = width / height;

            // A 0.02 tolerance is passed to the preset matcher; the fallback text calls this 2%.
            var snapped = ArPresetMatcher.SnapToPreset(ar, 0.02);
            string? presetLabel = snapped.HasValue ? snapped.Value.ToLabel() : null;
            string arLine = snapped.HasValue
                ? $"source AR matches {presetLabel}"
                : $"source AR ~{ar:F2}:1 (no preset match within 2%)";

            // The sizes are rounded only for display and the result fields, while ar keeps the
            // unrounded ratio.
            int wPx = (int)Math.Round(width);
            int hPx = (int)Math.Round(height);
            string text = $"Detected active picture ~{wPx}x{hPx}px; {arLine}{hint}.";
            return new ActivePictureResult(wPx, hPx, ar, presetLabel, usedBoth, text);
        }

        /// <summary>
        /// A negative value is treated the same as a missing key, so only zero or positive
        /// positions count as detections.
        /// </summary>
        private static int? ReadEdge(IReadOnlyDictionary<string, int>? edges, string key)
        {
            if (edges is null) return null;
            if (!edges.TryGetValue(key, out var v)) return null;
            return v < 0 ? null : (int?)v;
        }

        // ---- shared assembly ----
        private static List<RunRecord> PartitionByDomain(
            IReadOnlyList<Reports.QcEvent> events,
            AnalysisOptions options,
            DateTime runAt)
        {
            // Ordinal comparison keeps domain names case-sensitive, and each domain's list keeps
            // events in the order they arrived before sorting.
            var byDomain = new Dictionary<string, List<Reports.QcEvent>>(StringComparer.Ordinal);
            foreach (var e in events)
            {
                // A null or unknown check id lands in "Other", so every event is placed in some
                // record.
                var domain = DomainForCheckId(e.CheckId);
                if (!byDomain.TryGetValue(domain, out var bucket))
                {
                    bucket = new List<Reports.QcEvent>();
                    byDomain[domain] = bucket;
                }
                bucket.Add(e);
            }

            // When a check is enabled, its domain record is emitted even with
            // 0 events, so a clean result can be told apart from a check that
            // never ran.
            if (options.ClassificationEnabled && !byDomain.ContainsKey("ML"))
                byDomain["ML"] = new List<Reports.QcEvent>();
            // Picture is the domain of every "blanking." check id, including the framing and
            // off-center events.
            if (options.BlankingEnabled && !byDomain.ContainsKey("Picture"))
                byDomain["Picture"] = new List<Reports.QcEvent>();

            // Each record gets events sorted by start time; OrderBy is stable, so events with the
            // same start keep their incoming order. All records share the same options instance.
            var records = new List<RunRecord>(byDomain.Count);
            foreach (var kvp in byDomain)
            {
                records.Add(new RunRecord
                {
                    Domain = kvp.Key,
                    RunAt = runAt,
                    Options = options,
                    Events = kvp.Value.OrderBy(e => e.StartMs).ToList()
                });
            }
            return records;
        }

        /// <summary>
        /// Maps an event's check id prefix to its display domain.
        /// </summary>
        public static string DomainForCheckId(string? checkId)
        {
            // Prefixes are checked in order with case-sensitive ordinal matching;
            // "blanking.fringe.top" maps to Picture, while "Blanking.x" falls through to Other.
            if (string.IsNullOrEmpty(checkId)) return "Other";
            if (checkId.StartsWith("classification.", StringComparison.Ordinal)) return "ML";
            if (checkId.StartsWith("qr.", StringComparison.Ordinal)
                || checkId.StartsWith("url.", StringComparison.Ordinal)) return "Codes";
            if (checkId.StartsWith("blanking.", StringComparison.Ordinal)) return "Picture";
            if (checkId.StartsWith("signal.", StringComparison.Ordinal)) return "Signal";
            if (checkId.StartsWith("pse.", StringComparison.Ordinal)) return "PSE";
            if (checkId.StartsWith("temporal.", StringComparison.Ordinal)) return "Temporal";
            if (checkId.StartsWith("artifact.", StringComparison.Ordinal)) return "Artifacts";
            if (checkId.StartsWith("hdr.", StringComparison.Ordinal)) return "HDR";
            if (checkId.StartsWith("caption.", StringComparison.Ordinal)) return "Captions";
            if (checkId.StartsWith("audio.", StringComparison.Ordinal)) return "Audio";
            if (checkId.StartsWith("container.", StringComparison.Ordinal)) return "Container";
            return "Other";
        }

        private static string EncodeThumbnail(in RaldenixImage source)
        {
            // Scale the frame so it covers 320x180 on both axes, crop the
            // excess centered, and encode the result as JPEG.
            const int dstW = 320, dstH = 180;
            // The larger of the two ratios makes the scaled frame cover 320x180 on both axes. A
            // 1920x1080 frame scales to 320x180 with no crop, and a 1440x1080 frame scales to
            // about 320x240 and loses about 30 rows at the top and at the bottom.
            double scale = Math.Max((double)dstW / source.Width, (double)dstH / source.Height);
            int scaledW = (int)Math.Ceiling(source.Width * scale);
            int scaledH = (int)Math.Ceiling(source.Height * scale);
            // Half the overflow on each axis is cropped, so the crop is centered.
            int offsetX = (scaledW - dstW) / 2;
            int offsetY = (scaledH - dstH) / 2;

            // A frame that cannot be turned into a bitmap throws instead of returning an empty
            // thumbnail.
            using var sk = SkiaImageBridge.ToSKBitmap(in source)
                ?? throw new ArgumentException("empty frame", nameof(source));
            using var srcImg = SkiaSharp.SKImage.FromBitmap(sk);
            using var thumb = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(
                dstW, dstH, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Opaque));
            using (var canvas = new SkiaSharp.SKCanvas(thumb))
            {
                // The destination rectangle starts at negative offsets, so the canvas clip to
                // 320x180 cuts the overflow off evenly on both sides.
                var dst = new SkiaSharp.SKRect(-offsetX, -offsetY, scaledW - offsetX, scaledH - offsetY);
                canvas.DrawImage(srcImg, dst,
                    new SkiaSharp.SKSamplingOptions(SkiaSharp.SKCubicResampler.Mitchell));
            }
            using var thumbImg = SkiaSharp.SKImage.FromBitmap(thumb);
            // JPEG quality is 80, and a failed encode throws instead of returning null.
            using var thumbData = thumbImg.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 80)
                ?? throw new InvalidOperationException("SkiaSharp JPEG encode failed");
            return Convert.ToBase64String(thumbData.AsSpan());
        }

        /// <summary>
        /// Any one of these five checks is enough to need the media probe.
        /// </summary>
        internal static bool NeedsMediaProbe(AnalysisOptions o)
            => o.LevelStatsEnabled || o.ContainerProbeEnabled || o.HdrEnabled || o.CaptionEnabled || o.PseEnabled;

        private static void ReportProgress(
            IProgress<CheckProgress>? progress, AnalysisPhase phase,
            int current, int total, string timecode,
            TimeSpan elapsed, AnalysisOptions options,
            string? message = null, float latestConfidence = 0, string latestClassName = "",
            double latestCutScore = 0, int latestBlankingMaxDev = 0, int sceneCutsTotal = 0,
            GroupProgressTracker? groups = null)
        {
            // Without a progress sink nothing is computed or reported.
            if (progress == null) return;

            TimeSpan? estimated = null;
            // The estimate is only made during the classification pass, after at least 10 frames
            // and before the last one, by linear extrapolation: 100 frames in 4000 ms is 0.025
            // frames/ms, so 900 remaining frames give 36000 ms.
            if (phase == AnalysisPhase.Pass1Classification && current >= 10 && current < total)
            {
                double framesPerMs = current / elapsed.TotalMilliseconds;
                if (framesPerMs > 0)
                {
                    double remainMs = (total - current) / framesPerMs;
                    estimated = TimeSpan.FromMilliseconds(remainMs);
                }
            }

            // An explicit message always wins, and phases without a default wording get an empty
            // message.
            string msg = message ?? phase switch
            {
                AnalysisPhase.Pass1Classification => $"Classifying frame {current} of {total} ({timecode})",
                AnalysisPhase.Assembling => "Assembling report...",
                AnalysisPhase.Complete => "Complete",
                _ => ""
            };

            // Groups is null when no tracker is given, otherwise it is a snapshot taken at the
            // moment of reporting.
            progress.Report(new CheckProgress
            {
                Phase = phase,
                Current = current,
                Total = total,
                CurrentTimecode = timecode,
                Message = msg,
                Elapsed = elapsed,
                Estimated = estimated,
                LatestConfidence = latestConfidence,
                LatestClassName = latestClassName,
                LatestCutScore = latestCutScore,
                LatestBlankingMaxDev = latestBlankingMaxDev,
                SceneCutsTotal = sceneCutsTotal,
                Groups = groups?.Snapshot()
            });
        }

        /// <summary>
        /// Resolves the confidence threshold to apply for a given detection's
        /// class. With no per-class override this is the global threshold.
        /// </summary>
        private static float ResolveConfidenceThreshold(AnalysisOptions options, string? className)
        {
            // A null class name, or a class without an entry, falls back to the global threshold.
            if (className != null
                && options.PerClassConfidenceThreshold.TryGetValue(className, out var perClass))
            {
                return perClass;
            }
            return options.ConfidenceThreshold;
        }

        /// <summary>
        /// Picks the loosest threshold across the global threshold and any
        /// per-class overrides. With an empty override map this is just the
        /// global threshold.
        /// </summary>
        private static float LoosestThreshold(AnalysisOptions options)
        {
            // The lowest threshold is the loosest; for example a global 0.5 with overrides of 0.3
            // and 0.7 gives 0.3.
            float min = options.ConfidenceThreshold;
            foreach (var v in options.PerClassConfidenceThreshold.Values)
            {
                if (v < min) min = v;
            }
            return min;
        }

    }
}
