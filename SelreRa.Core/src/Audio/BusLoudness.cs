using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SelreRa.Core.DCP;

namespace SelreRa.Core.Audio;

/// <summary>
/// Measures each bus of a program separately, so a mix that deliberately carries
/// two or more loudness targets in one file is judged per target.
///
/// A DCP's sound asset holds every channel. One integrated figure over all of that
/// is the number nobody delivered.
///
/// The whole asset is read once, and the channels each bus wants are taken from it.
/// </summary>
public static class BusLoudness
{
    /// <summary>
    /// One line describing a bus: its layout, the source channels it draws on, how
    /// those channels were identified, and its language where its name does not say it.
    /// </summary>
    public static string DetailOf(BusLoudnessResult b, MediaChannelIdentityResult id)
    {
        // Source channel numbers are sorted so a run such as 3,4,5,6 collapses to "ch 3-6"; a gap
        // anywhere falls back to a comma list like "ch 1,2,5".
        var src = b.Sources.OrderBy(n => n).ToList();
        bool contiguous = true;
        for (int i = 1; i < src.Count; i++)
            if (src[i] != src[i - 1] + 1) contiguous = false;
        string chans = src.Count == 0 ? ""
            : src.Count == 1 ? $"ch {src[0]}"
            : contiguous ? $"ch {src[0]}-{src[src.Count - 1]}"
            : "ch " + string.Join(",", src);
        // How the channels were identified is read from the first matching channel only; a single
        // assumed channel marks the whole bus "assumed".
        var ids = id.Channels.Where(c => src.Contains(c.Number)).ToList();
        string how = ids.Count == 0 ? ""
            : ids.Any(c => c.Assumed) ? "assumed"
            : ids[0].Source switch
            {
                IdentitySource.McaLabel => "MCA labels",
                IdentitySource.As11Layout => "AS-11 layout",
                IdentitySource.ContainerLayout => "declared layout",
                IdentitySource.TrackName => "track names",
                _ => "",
            };
        // A language already present in the bus name, or the "zxx" tag, adds nothing to the line
        // and is left out.
        string lang = b.Bus.Language.Length > 0 && b.Bus.Language != "zxx" && !b.Bus.Name.Contains(b.Bus.Language)
            ? b.Bus.Language : "";
        // Empty parts are dropped so no doubled separator appears when a piece is unknown.
        return string.Join(" · ", new[] { b.Bus.Config.Label, chans, how, lang }.Where(p => p.Length > 0));
    }

    /// <summary>
    /// The columns of a de-interleaved read that belong to one bus.
    ///
    /// A channel that cannot be located yields -1, and any bus that cites such a
    /// channel is measured as not measurable rather than over whatever happened
    /// to be at that position.
    /// </summary>
    public static Dictionary<int, int> Columns(
        MediaChannelIdentityResult identity,
        IReadOnlyList<(int ChannelBase, int ChannelCount)> streams)
    {
        var column = new Dictionary<int, int>();
        foreach (var ch in identity.Channels)
        {
            // Column indices run across all streams in the order given, so each stream's count
            // shifts every stream after it.
            int start = 0;
            int found = -1;
            foreach (var (cb, cc) in streams)
            {
                if (cb == ch.StreamIndex)
                {
                    // A stream that did not decode cedes its columns rather than
                    // lending them to the stream the cursor would land in otherwise.
                    found = ch.ChannelInStream > cc ? -1 : start + ch.ChannelInStream - 1;
                    break;
                }
                // Only streams before the match advance the start; a stream index that never
                // matches leaves the channel at -1.
                start += cc;
            }
            column[ch.Number] = found;
        }
        return column;
    }

    /// <summary>
    /// Every bus in <paramref name="layout"/>, measured from one read of
    /// <paramref name="reader"/>. Accessibility buses are listed but not judged
    /// against a program standard, and neither is a bus whose layout is assumed.
    /// </summary>
    public static IReadOnlyList<BusLoudnessResult> Measure(
        IPcmFrameReader reader,
        MediaChannelIdentityResult identity,
        BusLayout layout,
        IReadOnlyList<(int ChannelBase, int ChannelCount)> streams,
        long startSample = 0,
        long sampleCount = 0,
        IProgress<int>? progress = null,
        CancellationToken ct = default,
        Action<bool>? onYield = null)
    {
        // Channels missing from the map are also treated as -1 below.
        var cols = Columns(identity, streams);
        var byNumber = identity.Channels.ToDictionary(c => c.Number);

        // One analyzer per bus, and the union of the columns they need read once.
        // Null for a bus that cannot be measured truthfully: one citing a channel
        // that was not located would feed a different source's samples through its
        // gating and true peak and call the result its own.
        var work = new List<(AudioBus Bus, int[] Numbers, int[] Cols, AudioLevelAnalyzer? Az, bool Judged, string Skipped)>();
        foreach (var bus in layout.Buses)
        {
            // The assignments in the bus's own leg order, which is the delivered
            // order.
            var asg = bus.Config.Channels.Select(leg => layout.Assignments
                .FirstOrDefault(a => a.BusName == bus.Name && a.BusChannel == leg))
                .Where(a => a != null).Select(a => a!).ToList();
            // A leg with no assignment is dropped rather than padded, so a bus can come out with
            // fewer numbers than its layout has legs.
            var numbers = asg.Select(a => a.SourceIndex).ToArray();

            // A custom bus is not a mix and is not measured as one.
            if (bus.Role == BusRole.Custom)
            {
                // Custom buses keep their source numbers for display but get no columns and no
                // analyzer.
                work.Add((bus, numbers, Array.Empty<int>(), null, false,
                    bus.Name == "Mono tracks"
                        ? "Not measured: the mono tracks are not a mix. Make buses from them to measure one (coming with the routing view)."
                        : "Not measured: what these tracks are is not known."));
                continue;
            }
            var c = numbers.Select(n => cols.TryGetValue(n, out int x) ? x : -1).ToArray();
            // A bus with no assigned channels is refused as well, since it has nothing to gate
            // over.
            if (numbers.Length == 0 || c.Any(k => k < 0))
            {
                // The message names one-based audio streams, and 0 where the channel number is
                // unknown to the identity.
                var where = numbers
                    .Where((_, i) => c[i] < 0)
                    .Select(n => byNumber.TryGetValue(n, out var ch) ? ch.AudioStream + 1 : 0)
                    .Distinct();
                work.Add((bus, numbers, c, null, false,
                    $"Not measured: audio stream {string.Join(", ", where)} cannot be read by this build."));
                continue;
            }
            // Labelled by where the bus wants to find them, which is not where the
            // file put them.
            var roles = asg.Select((a, i) =>
            {
                // The role comes from the source channel, but its index and label follow the bus,
                // so each analyzer sees its own order.
                var role = byNumber[a.SourceIndex].Channel;
                return role with
                {
                    Index = i + 1,
                    Label = a.BusChannel,
                    // An accessibility leg is measured as a programme channel.
                    Kind = role.Kind == ChannelKind.Accessibility
                        ? ChannelKind.Programme : role.Kind,
                };
            }).ToList();
            bool accessibility = bus.Role == BusRole.Accessibility;
            // Only confirmed, non-accessibility buses are judged against a program standard.
            bool judged = !accessibility && !bus.Assumed;
            string note = accessibility
                ? "Listed, not judged: an accessibility mix is not judged against a program standard."
                : bus.Assumed
                    ? "Not judged: the layout is assumed (nothing in the file declares it). Confirm it to judge it."
                    : "";
            var lo = new LoudnessLayout(
                bus.Config.Label,
                !bus.Assumed,
                roles.Count > 6,
                judged
            );
            work.Add((bus, numbers, c, new AudioLevelAnalyzer(roles.Count, reader.SampleRate, null, roles, lo), judged, note));
        }
        var live = work.Where(p => p.Az != null).ToList();

        // When nothing can be measured the span stays empty, and the file is never read.
        var span = (start: startSample, count: 0L, total: 0L);
        if (live.Count > 0)
        {
            int ch = reader.ChannelCount;
            // Each buffer holds 48000 frames of that bus's legs, which assumes ReadLoop never
            // hands over more frames at once.
            var bufs = live.Select(p => new float[48000 * p.Cols.Length]).ToList();
            span = AudioMeasurement.ReadLoop(reader, startSample, sampleCount, (f32, got) =>
            {
                for (int b = 0; b < live.Count; b++)
                {
                    var p = live[b];
                    var legs = p.Cols;
                    var buf = bufs[b];
                    for (int i = 0; i < got; i++)
                        for (int k = 0; k < legs.Length; k++)
                            buf[i * legs.Length + k] = f32[i * ch + legs[k]];
                    p.Az!.Feed(buf, got);
                }
            }, progress, ct, onYield);
        }

        // Results keep the layout's bus order, including buses that were skipped.
        return work.Select(p => new BusLoudnessResult(p.Bus, p.Numbers,
            p.Az == null ? null
                : new AudioMeasurementResult(p.Az.Finish(), span.start, span.count, span.total, reader.SampleRate),
            p.Judged, p.Skipped)).ToList();
    }
}
