using SelreRa.Core.Audio;
using SelreRa.Core.Reports;
using SelreRa.Core.Timecode;

namespace SelreRa.Core.QC;

/// <summary>
/// Turns channel provenance and routing findings into real-time events.
/// <para>
/// These defects concern the <i>soundtrack</i> rather than the picture and its
/// measured level, so the wording is deliberate. A channel that cannot be named is
/// one thing. A label outside the known vocabulary is another. A package carrying no
/// labels at all is a third, and it is usually <i>legitimate</i>. Conflating them
/// produces a report that flags every vendor package as broken.
/// </para>
/// <para>
/// The timeline anchor is the whole reel. None of these defects can be placed at a
/// single moment: a channel either is or is not ambiguous for the duration of the work.
/// </para>
/// </summary>
public static class AudioRoutingAnalyzer
{
    public const string ClassUndeclared      = "audio_channels_undeclared";
    public const string ClassAmbiguous       = "audio_channel_ambiguous";
    public const string ClassUnrecognised    = "audio_channel_unrecognised";
    public const string ClassRoutingConflict = "audio_routing_conflict";
    public const string ClassRoutingWarning  = "audio_routing_warning";
    public const string ClassRoutingNote     = "audio_routing_note";

    /// <summary>
    /// Emits reel-long events for channel provenance and, when a layout is given, for routing
    /// validation. An empty channel list produces no events, not even the undeclared note.
    /// </summary>
    public static List<QcEvent> Analyze(IReadOnlyList<DcpChannel> channels,
        BusLayout layout, long durationMs, double fps)
    {
        var events = new List<QcEvent>();
        if (channels == null || channels.Count == 0) return events;

        double fpsSafe = fps > 0 ? fps : 25.0;
        // A zero or unknown duration still yields a span of at least 1 ms, so every event has
        // EndMs greater than StartMs.
        long endMs = Math.Max(1, durationMs);
        // Also floored at 1 so the end frame never equals the start frame.
        int endFrame = Math.Max(1, (int)Math.Round(endMs / 1000.0 * fpsSafe));

        QcEvent Make(string checkId, string className, string desc) => new()
        {
            CheckId = checkId,
            CheckName = QcSeverityMap.LabelForClass(className),
            ClassName = className,
            Severity = QcSeverityMap.ForClass(className),
            StartMs = 0,
            EndMs = endMs,
            StartFrame = 0,
            EndFrame = endFrame,
            StartTimecode = SmpteTimecode.FromSeconds(0, fpsSafe),
            EndTimecode = SmpteTimecode.FromSeconds(endMs / 1000.0, fpsSafe),
            PeakConfidence = 1.0f,
            AvgConfidence = 1.0f,
            Description = desc,
            ThumbnailBase64 = "",
            PrecededByEdit = false
        };

        // Each channel falls into at most one of these counts. Ambiguous and Unrecognised channels
        // appear in none of them, so the counts need not sum to the total.
        int labelled = channels.Count(c => c.Provenance == ChannelProvenance.Labelled);
        int convention = channels.Count(c => c.Provenance == ChannelProvenance.ConventionUnambiguous);
        int unknown = channels.Count(c => c.Provenance == ChannelProvenance.Unknown);

        // Only a complete absence of labels triggers this. One labelled channel among many
        // suppresses it.
        if (labelled == 0)
        {
            // Not a defect on its own -- ISDCF Doc 4 names the *core* channel
            // positions, and many packages carry no MCA labels at all. But every
            // finding below depends on it, and a spec may require them.
            events.Add(Make("audio.channels_undeclared", ClassUndeclared,
                $"The package carries no MCA channel labels: of {channels.Count} channel(s), " +
                $"{convention} are named by convention and {unknown} cannot be named at all. " +
                "This is normal for many packages and is not a defect on its own -- the channel " +
                "order of the 5.1 core is not in dispute. It is recorded because every finding " +
                "below inherits its uncertainty from it, and because a delivery spec may require " +
                "the labels to be present (SMPTE ST 377-4 MCA; ISDCF Doc 4)."));
        }

        // Ordered by index so the report lists channels in a stable sequence whatever the input
        // order.
        foreach (var c in channels.OrderBy(c => c.Index))
        {
            if (c.Provenance == ChannelProvenance.Ambiguous)
            {
                // A missing or empty candidate list still produces a readable sentence.
                string where = c.Candidates is { Count: > 0 }
                    ? string.Join(" or ", c.Candidates)
                    : "(none recorded)";
                events.Add(Make("audio.channel_ambiguous", ClassAmbiguous,
                    $"Channel {c.Index} cannot be identified from the file: published conventions " +
                    $"disagree and it may be {where}. These are not interchangeable -- one is an " +
                    "accessibility deliverable and the others are program channels, so a wrong " +
                    "assumption either sends a dialogue-boosted mix to a surround array or hides " +
                    "real surround content. " +
                    "The channel is monitored by nothing and routed nowhere until it is identified. " +
                    "Resolve it by obtaining a package with MCA labels, or by a written statement from the supplier."));
            }
            else if (c.Provenance == ChannelProvenance.Unrecognised)
            {
                // The raw label is quoted as-is in the text, so any odd characters appear in the
                // report unchanged.
                events.Add(Make("audio.channel_unrecognised", ClassUnrecognised,
                    $"Channel {c.Index} carries the label \"{c.RawLabel}\", which is not in the " +
                    "D-Cinema MCA vocabulary this build recognizes. It is shown verbatim and never " +
                    "coerced into a neighboring symbol. Verify the label against the delivery spec; " +
                    "a private or house symbol is legitimate but cannot be routed automatically."));
            }
        }

        // Routing checks need a bus layout. Without one, only the provenance findings above are
        // produced.
        if (layout != null)
        {
            foreach (var finding in AudioBusModel.Validate(layout, channels))
            {
                // Any severity other than Conflict or Warning is reported as a note, including
                // values added to the enum later.
                var (checkId, className) = finding.Severity switch
                {
                    RoutingSeverity.Conflict => ("audio.routing_conflict", ClassRoutingConflict),
                    RoutingSeverity.Warning  => ("audio.routing_warning", ClassRoutingWarning),
                    _                        => ("audio.routing_note", ClassRoutingNote),
                };
                events.Add(Make(checkId, className, $"[{finding.Code}] {finding.Message}"));
            }
        }

        return events;
    }

    /// <summary>Every class this analyzer can emit, for logging and coverage checks.</summary>
    public static readonly IReadOnlyList<string> AllClasses = new[]
    {
        ClassUndeclared, ClassAmbiguous, ClassUnrecognised,
        ClassRoutingConflict, ClassRoutingWarning, ClassRoutingNote
    };

    /// <summary>
    /// Classes deliberately left with <i>no</i> recommendation-engine mapping.
    /// </summary>
    public static readonly IReadOnlyList<string> ImpactDeliberatelyUnmapped = new[]
    {
        ClassRoutingConflict, ClassRoutingWarning, ClassRoutingNote
    };
}
