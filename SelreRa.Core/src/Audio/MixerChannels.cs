namespace SelreRa.Core.Audio;

/// The mixer's channel-strip model, free of any UI so the identity-to-strip
/// mapping, the empty and loading states and the strip count can be exercised
/// without a window. Derived entirely from Core types; nothing here opens a
/// file or touches an engine.
public static class MixerChannels {
    /// The empty, placeholder and loading messages shown in place of the strips.
    public const string NoFileText = "No file open.";
    public const string ReadingText = "Reading the audio…";
    public const string NoAudioText = "This file has no audio.";
    public const string NoChannelsText = "No audio channels.";

    /// A strip per audio-bus column before anything has been read — `Ch1`… — so
    /// the rack has its full length from the start.
    public static List<DcpChannel> Placeholders(int count) =>
        Enumerable.Range(1, Math.Max(0, count))
            .Select(i => new DcpChannel(
                i, "Ch" + i, ChannelKind.Unknown, ChannelProvenance.Unknown, "Ch" + i))
            .ToList();

    /// Maps what the engine meters onto the declared channels, channel for
    /// channel.
    ///
    /// A bus column with no declared channel behind it falls back to its number
    /// rather than borrowing another channel's name.
    public static (List<DcpChannel> Channels, List<int> BusStream) FromIdentity(
        MediaChannelIdentityResult identity,
        IReadOnlyList<(int FileStream, int Channels)> streams)
    {
        // Columns map each identity number to a bus column, with -1 for none; it is inverted here
        // to look up by bus, and a duplicate column would throw.
        var map = BusLoudness.Columns(identity, streams)
            .Where(kv => kv.Value >= 0)
            .ToDictionary(kv => kv.Value, kv => kv.Key);
        var byNumber = identity.Channels.ToDictionary(c => c.Number);
        var total = streams.Sum(s => s.Channels);
        var channels = new List<DcpChannel>(total);
        var busStream = new List<int>(total);
        // One strip per engine channel, so the count comes from the engine's streams rather than
        // from the identity.
        for (var bus = 0; bus < total; bus++)
        {
            if (map.TryGetValue(bus, out var fileStream) && byNumber.TryGetValue(fileStream, out var id))
            {
                // The declared channel is renumbered to its bus position so the strips run 1…total
                // whatever the file order.
                channels.Add(id.Channel with { Index = bus + 1 });
                busStream.Add(fileStream);
            }
            else
            {
                channels.Add(new DcpChannel(
                    bus + 1, (bus + 1).ToString(), ChannelKind.Unknown,
                    ChannelProvenance.Unknown, ""));
                // -1 marks a bus with no declared channel behind it.
                busStream.Add(-1);
            }
        }
        return (channels, busStream);
    }

    /// How many strips to show: one per declared channel, capped at `capacity`.
    /// Zero means the file declared no audio.
    public static int StripCount(IReadOnlyList<DcpChannel>? channels, int capacity) {
        // Null and empty lists alike mean no strips; a capacity below the count truncates the
        // rack.
        if (channels is not { Count: > 0 })
            return 0;
        return Math.Min(channels.Count, capacity);
    }

    /// The text shown in place of the rack, saying *why* there are no channels. A
    /// file with no audio stream is different from one whose audio cannot be read
    /// here: the first has nothing to mix, the second still has things to hear.
    public static string NoChannelsWhy(IReadOnlyList<AudioStreamFacts> streams) {
        if (streams.Count == 0)
            return NoAudioText;
        // Empty codec names are skipped and repeats collapsed, so two streams of one codec name it
        // once.
        var codecs = string.Join(", ",
            streams.Select(f => f.Codec).Where(c => c.Length > 0).Distinct());
        return
            "This file's audio" + (codecs.Length > 0 ? " (" + codecs + ")" : "") +
            " cannot be read here, so it is not shown or metered. Any sound you hear " +
            "comes from the proxy.";
    }
}
