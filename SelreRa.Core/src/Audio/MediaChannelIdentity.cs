/*
 * Works out, for every channel of every audio stream, which channel and service it carries.
 * Resolve picks one file-wide source first: MXF MCA labels, but only when the sound tracks line up
 * with the streams one for one; otherwise an AS-11 track layout that yields an allocation.
 * Channels are then numbered from 1 across all streams and tried against that source, then the
 * container's channel layout, then the stream's own structure. Disagreements between sources
 * become notes in the result, not failures. Describe folds the result into one line, grouping runs
 * of neighbouring channels that share a mix and a source.
 */
using SelreRa.Core.Mxf;

namespace SelreRa.Core.Audio;

/// Which channel of each audio stream carries which service, and what
/// that is.
public sealed record MediaChannelIdentityResult(
    IReadOnlyList<ChannelIdentity> Channels,
    string Declaration,
    IReadOnlyList<string> Notes) {
    /// <summary>
    /// False for an empty channel list; true as soon as one channel came from a fallback that marks
    /// itself as an assumption.
    /// </summary>
    public bool AnyAssumed => Channels.Any(c => c.Assumed);
}

/// Every source for the channel-labelling problem, consulted in priority
/// order: wrapped MCA labels, the AS-11 track layout, the container's own
/// channel layout, the stream's structure and its track name. Nothing
/// below invents a channel that no source declared.
public static class MediaChannelIdentity {
    /// <summary>
    /// Mix wording for mono channels with no declared mix; because Describe groups by mix,
    /// consecutive such channels collapse into one group.
    /// </summary>
    public const string MonoMix = "Mono tracks";

    public static MediaChannelIdentityResult Resolve(
        IReadOnlyList<AudioStreamFacts> streams,
        IReadOnlyList<MxfSoundTrack>? mxf = null,
        As11Metadata? as11 = null)
    {
        var notes = new List<string>();
        // Also passed to FromContainer as its MXF flag, so a file with MXF sound tracks never uses
        // the container layout.
        var haveFile = mxf is { Count: > 0 };
        // Negative channel counts count as zero, matching the loop below, which runs no iterations
        // for them; streams of 2 and 6 channels give 8.
        var fileChans = streams.Sum(s => Math.Max(0, s.Channels));
        var useMca = haveFile && mxf!.Any(t => t.Labels.Count > 0);
        // Labels are applied by position, track i to stream i, so both the counts and each pair's
        // channel counts must agree; tracks of 2 and 6 against streams of 2 and 6 pass, one
        // 8-channel track against them fails.
        if (useMca && (mxf!.Count != streams.Count || mxf.Where((t, i) => t.Channels != streams[i].Channels).Any()))
        {
            notes.Add(
                $"The file's MCA labels were not used: its {mxf.Count} sound tracks do not match " +
                $"its {streams.Count} audio streams channel for channel.");
            useMca = false;
        }
        // Only checked when MCA was not chosen; an unknown layout value is noted, except 255,
        // which falls through silently.
        if (!useMca && as11?.AudioTrackLayout is { } parsedLayout)
        {
            if (TrackAllocation.ForAs11(parsedLayout) == null && parsedLayout != 255)
                notes.Add($"The AS-11 track layout value {parsedLayout} is not one the specification defines.");
        }
        // Null when MCA is used, AS-11 metadata or its layout is absent, or the layout is unknown;
        // null sends every channel to the container and structure fallbacks.
        var allocation = !useMca && as11?.AudioTrackLayout is { } layout
            ? TrackAllocation.ForAs11(layout)
            : null;
        // A mismatch is only noted: channels past the last track become unknown in FromAllocation,
        // and surplus tracks go unused.
        if (allocation != null && allocation.Tracks.Count != fileChans)
        {
            notes.Add(
                $"The AS-11 track layout {allocation.Code} has {allocation.Tracks.Count} tracks; " +
                $"the file has {fileChans} audio channels.");
        }

        var channels = new List<ChannelIdentity>();
        // File-wide and 1-based, so the first channel of the second stream in a 2+6 file is number
        // 3; FromAllocation indexes tracks by it.
        var number = 0;
        for (var si = 0; si < streams.Count; si++)
        {
            var s = streams[si];
            var name = TrackNameOf(s);
            for (var ci = 1; ci <= s.Channels; ci++)
            {
                number += 1;
                ChannelIdentity? id = null;
                // FromMca and FromAllocation always return an entry, unknown and assumed where
                // they have nothing, so the fallbacks below run only when neither source is
                // active.
                if (useMca) id = FromMca(si, s, ci, number, mxf![si], name);
                else if (allocation != null) id = FromAllocation(si, s, ci, number, allocation, as11, name);
                // FromStructure never returns null, so id is set before it is added.
                id ??= FromContainer(si, s, ci, number, name, haveFile);
                id ??= FromStructure(si, s, ci, number, name);
                channels.Add(id);
            }
        }
        // Names the file-level source: container layouts if any single channel came from them, "no
        // audio" when no stream has a channel.
        var declaration = useMca
            ? "MCA labels"
            : allocation != null
                ? $"AS-11 track layout {allocation.Code} ({allocation.Title})"
                : channels.Any(c => c.Source == IdentitySource.ContainerLayout)
                    ? "container channel layouts"
                    : channels.Count == 0 ? "no audio" : "nothing declared";
        return new MediaChannelIdentityResult(channels, declaration, notes);
    }

    /// The wrapped label wording: exactly what the channel was labelled,
    /// inside the file.
    private static ChannelIdentity FromMca(
        int si, AudioStreamFacts s, int ci, int number, MxfSoundTrack t, string name)
    {
        // ci is the 1-based channel within the track; a channel with no label becomes an unknown,
        // assumed entry numbered by its file position.
        var label = t.LabelFor(ci);
        if (label == null)
            return new ChannelIdentity(
                si, s.StreamIndex, ci, number,
                new DcpChannel(number, number.ToString(), ChannelKind.Unknown, ChannelProvenance.Unknown, ""),
                s.Channels == 1 ? MonoMix : "", "", "", IdentitySource.None, Assumed: true, name);
        var match = DcpChannelModel.Match(label.Symbol);
        // Membership of the unused-audio group overrides the recognised kind but keeps the matched
        // label.
        var unused = label.GroupSymbols.Contains("ggUnAu");
        var channel = match != null
            ? new DcpChannel(
                number, match.Value.Label, unused ? ChannelKind.Unused : match.Value.Kind,
                ChannelProvenance.Labelled, label.Symbol)
            : new DcpChannel(
                number, label.Symbol.Length > 0 ? label.Symbol : label.Name, ChannelKind.Unknown,
                ChannelProvenance.Unrecognised, label.Symbol);
        var soundfield = SoundfieldName(label.SoundfieldSymbol, label.SoundfieldName);
        // Unknown group symbols map to themselves, so the first non-empty symbol is used even when
        // it is not one of those listed.
        var group = label.GroupSymbols.Select(GroupName).FirstOrDefault(g => g.Length > 0) ?? "";
        // Channel language first, then the soundfield's, then the group's.
        var language = FirstNonEmpty(label.Language, label.SoundfieldLanguage, label.GroupLanguage);
        // A mix is formed only when a group or soundfield is known; group ggMPg, soundfield sgST
        // and language "en" give "Main program Stereo (en)", while a language alone gives no mix.
        var mix = group.Length > 0 || soundfield.Length > 0
            ? Join(group, soundfield, LanguageSuffix(language))
            : "";
        return new ChannelIdentity(
            si, s.StreamIndex, ci, number, channel, mix, soundfield, language,
            IdentitySource.McaLabel, false, name);
    }

    /// The label's designation of the channel group.
    private static string GroupName(string sym) => sym switch
    {
        "ggMPg" => "Main program",
        "ggME" => "M&E",
        "ggAD" => "Audio description",
        "ggADPgMx" => "AD program mix",
        "ggAPg" => "Alternative program",
        "ggDcm" => "Dialog centric mix",
        "ggDVS" => "Descriptive video",
        "ggUnAu" => "Unused audio",
        _ => sym,
    };

    /// The label's designation of the Soundfield Group.
    private static string SoundfieldName(string sym, string name) => sym switch
    {
        "sgST" => "Stereo",
        "sg51" => "5.1",
        "sgM" => "Mono",
        "sgDM" => "Dual mono",
        "sgLtRt" => "Lt-Rt",
        "sg71" => "7.1DS",
        "sgSDS" => "7.1SDS",
        "sgHA" => "HI",
        "sgVA" => "VI",
        _ => name.Length > 0 ? name : sym,
    };

    /// The AS-11 track layout's allocation: the nth channel of the file
    /// carries the nth track's service.
    private static ChannelIdentity FromAllocation(
        int si, AudioStreamFacts s, int ci, int number, TrackAllocationRow row,
        As11Metadata? as11, string name)
    {
        // number counts across the whole file, so it is compared with the allocation's track
        // count; channels beyond it are unknown and assumed.
        if (number > row.Tracks.Count)
            return new ChannelIdentity(
                si, s.StreamIndex, ci, number,
                new DcpChannel(number, number.ToString(), ChannelKind.Unknown, ChannelProvenance.Unknown, ""),
                s.Channels == 1 ? MonoMix : "", "", "", IdentitySource.None, Assumed: true, name);
        var slot = row.Tracks[number - 1];
        // Chosen from the slot's mix wording: "language 3" takes the tertiary language, "language
        // 2" the secondary, anything else the primary. as11 is non-null here because an allocation
        // exists only when it is.
        var language = slot.Mix.Contains("language 3") ? as11!.TertiaryAudioLanguage
            : slot.Mix.Contains("language 2") ? as11!.SecondaryAudioLanguage
            : as11!.PrimaryAudioLanguage;
        // Music and effects slots carry no language.
        if (slot.Kind is ChannelKind.Music or ChannelKind.Effects)
            language = "";
        return new ChannelIdentity(
            si, s.StreamIndex, ci, number,
            new DcpChannel(number, slot.Label, slot.Kind,
                slot.Kind == ChannelKind.Unknown ? ChannelProvenance.Unknown : ChannelProvenance.Convention, row.Code),
            slot.Mix, FormatOfMix(slot.Mix), language, IdentitySource.As11Layout, false, name);
    }

    /// Format from the mix wording.
    private static string FormatOfMix(string mix) =>
        mix.StartsWith("5.1", StringComparison.Ordinal) ? "5.1"
        : mix.StartsWith("Stereo", StringComparison.Ordinal) ? "Stereo" : "";

    /// The container's own channel layout, where what it declares is
    /// unambiguous. Anything less falls through.
    private static ChannelIdentity? FromContainer(
        int si, AudioStreamFacts s, int ci, int number, string name, bool isMxf)
    {
        // Falls through for MXF sources, for a layout whose length differs from the stream's
        // channel count, and for zero channels.
        if (isMxf || s.LayoutChannels.Count != s.Channels || s.Channels == 0) return null;
        if (s.Channels == 1 && s.LayoutChannels[0] == "FC") return null;   // a lone centre is just mono
        // With both side and back pairs present, SL/SR are the side
        // surrounds and BL/BR the rear ones.
        bool side = s.LayoutChannels.Contains("SL") && s.LayoutChannels.Contains("BL");
        // With a layout of FL FR FC LFE BL BR SL SR, side is true, so SL becomes Lss and BL
        // becomes Lrs; with only BL BR present they become Ls Rs. Unlisted names pass through
        // unchanged.
        var found = s.LayoutChannels[ci - 1] switch
        {
            "FL" => "L", "FR" => "R", "FC" => "C", "LFE" => "LFE",
            "SL" => side ? "Lss" : "Ls", "SR" => side ? "Rss" : "Rs",
            "BL" => side ? "Lrs" : "Ls", "BR" => side ? "Rrs" : "Rs",
            "FLC" => "Lc", "FRC" => "Rc", "BC" => "Cs", "DL" => "Lt", "DR" => "Rt",
            var other => other,
        };
        // A recognised code takes the model's label and kind; otherwise the container's raw name
        // is kept as the label.
        var match = DcpChannelModel.Match(found);
        var channel = match != null
            ? new DcpChannel(number, match.Value.Label, match.Value.Kind, ChannelProvenance.Labelled, s.LayoutChannels[ci - 1])
            : new DcpChannel(number, s.LayoutChannels[ci - 1], ChannelKind.Unknown,
                ChannelProvenance.Unrecognised, s.LayoutChannels[ci - 1]);
        // "Stereo" only for exactly FL FR and "5.1" only for the IsFiveOne order; any other layout
        // uses the container's own layout name. This format goes into the soundfield position.
        var mix = s.Channels == 2 && s.LayoutChannels.SequenceEqual(new[] { "FL", "FR" })
            ? "Stereo"
            : s.Channels == 6 && found != null && IsFiveOne(s.LayoutChannels)
                ? "5.1" : s.LayoutName;
        // The track name serves as the mix, or MonoMix for an unnamed mono stream.
        var trackMix = s.Channels == 1 && name.Length == 0 ? MonoMix : name;
        return new ChannelIdentity(
            si, s.StreamIndex, ci, number, channel, trackMix, mix, s.Language,
            IdentitySource.ContainerLayout, false, name);
    }

    /// The 5.1 layout: front left, right, centre and LFE, then either the
    /// side or the back surround pair.
    private static bool IsFiveOne(IReadOnlyList<string> l) =>
        l.Count == 6 && l[0] == "FL" && l[1] == "FR" && l[2] == "FC" && l[3] == "LFE" &&
        ((l[4] == "SL" && l[5] == "SR") || (l[4] == "BL" && l[5] == "BR"));

    /// The stream's own structure: a mono stream is named by its track
    /// name where that names a channel; a stereo or 5.1-and-wider stream
    /// has a convention, stated as an assumption; anything else is
    /// unknown, never invented.
    private static ChannelIdentity FromStructure(
        int si, AudioStreamFacts s, int ci, int number, string name)
    {
        // A mono stream is named only through its track name, and the result is still marked
        // assumed.
        if (s.Channels == 1)
        {
            var parsed = ParseName(name);
            if (parsed != null)
            {
                // ParseName returns the model's label, which is matched again here to get its
                // kind.
                var match = DcpChannelModel.Match(parsed.Value.Code);
                return new ChannelIdentity(
                    si, s.StreamIndex, ci, number,
                    new DcpChannel(number, match!.Value.Label, match.Value.Kind,
                        ChannelProvenance.Labelled, name),
                    parsed.Value.Mix, FormatOfMix(parsed.Value.Mix + " "), s.Language,
                    IdentitySource.TrackName, true, name);
            }
            // A mono stream whose name names no channel gets a numbered unknown channel, mix
            // MonoMix and format Mono.
            return new ChannelIdentity(
                si, s.StreamIndex, ci, number,
                new DcpChannel(number, number.ToString(), ChannelKind.Unknown, ChannelProvenance.Unknown, ""),
                MonoMix, "Mono", s.Language, IdentitySource.StreamStructure, Assumed: true,
                name);
        }
        // Only 2 channels, or 6 and more, get the stereo/5.1 convention; a 4-channel stream gets
        // none.
        var convention = s.Channels == 2 || s.Channels >= 6
            ? ChannelConvention.StereoAndFiveOne : ChannelConvention.None;
        // The model's list is 0-based within the stream, and its Index is replaced by the
        // file-wide number. Source is StreamStructure only for an unambiguous convention,
        // otherwise None; either way the entry is assumed.
        var provenance = DcpChannelModel.Resolve(null, s.Channels, convention)[ci - 1];
        var unambiguous = provenance.Provenance == ChannelProvenance.ConventionUnambiguous;
        return new ChannelIdentity(
            si, s.StreamIndex, ci, number, provenance with { Index = number }, name,
            s.Channels == 2 ? "Stereo" : s.Channels == 6 ? "5.1" : "", s.Language,
            unambiguous ? IdentitySource.StreamStructure : IdentitySource.None, true, name);
    }

    /// An audio track name that ends in a channel: `Music L`, `MUSIC_L`,
    /// `dialog center`. The last one or two words are tried as the
    /// channel; what comes before them is the mix.
    public static (string Mix, string Code)? ParseName(string name)
    {
        // Null, empty or blank names name no channel.
        if (string.IsNullOrWhiteSpace(name)) return null;
        // "MUSIC_L" splits into MUSIC and L; repeated separators leave no empty words.
        var words = name.Trim().Split(new[] { ' ', '_', '-', '.' }, StringSplitOptions.RemoveEmptyEntries);
        // The two-word tail is tried before the last word alone, so a two-word channel name wins
        // over its final word.
        for (var take = Math.Min(2, words.Length); take >= 1; take--)
        {
            var tail = string.Join(" ", words[^take..]);
            var match = DcpChannelModel.Match(tail);
            if (match == null) continue;
            var head = name.Trim();
            // Cuts at the last occurrence of the tail's first word; in "MUSIC_L" that is index 6,
            // leaving "MUSIC" once the separator is trimmed. A tail that starts the name leaves an
            // empty mix.
            var at = head.LastIndexOf(words[^take], StringComparison.Ordinal);
            head = at > 0 ? head[..at].TrimEnd(' ', '_', '-') : "";
            return (head, match.Value.Label);
        }
        return null;
    }

    /// <summary>
    /// Matched case-insensitively anywhere in a handler name.
    /// </summary>
    private static readonly string[] MuxerDefaults =
    {
        "handler", "ISO Media file produced by", "Core Media Audio",
        "GPAC ISO", "Mainconcept", "L-SMASH",
    };

    /// The track name a stream carries: its `Title`, else its
    /// `handler_name` once a muxer's own default wording is filtered out.
    public static string TrackNameOf(AudioStreamFacts s)
    {
        // A non-blank Title always wins over the handler name.
        if (!string.IsNullOrWhiteSpace(s.Title)) return s.Title.Trim();
        var handler = s.HandlerName?.Trim() ?? "";
        if (handler.Length == 0) return "";
        // A handler containing any default wording counts as no name at all.
        return MuxerDefaults.Any(d => handler.Contains(d, StringComparison.OrdinalIgnoreCase))
            ? "" : handler;
    }

    /// <summary>
    /// Empty when every value is null or empty.
    /// </summary>
    private static string FirstNonEmpty(params string[] v) => v.FirstOrDefault(x => !string.IsNullOrEmpty(x)) ?? "";

    /// The non-empty parts, joined with spaces.
    private static string Join(params string[] parts) =>
        string.Join(" ", parts.Where(p => !string.IsNullOrEmpty(p)));

    /// The parenthesised language, omitted where there is none (`zxx` has
    /// none either).
    private static string LanguageSuffix(string lang) =>
        lang.Length == 0 || lang == "zxx" ? "" : "(" + lang + ")";

    /// One compact line for the diagnostic view and log: what was
    /// declared, channel by channel.
    public static string Describe(MediaChannelIdentityResult r)
    {
        // Consecutive channels are folded into groups; order is kept.
        var groups = new List<List<ChannelIdentity>>();
        foreach (var c in r.Channels)
        {
            var last = groups.Count > 0 ? groups[^1][^1] : null;
            // Joins a channel to the previous group when mix and source match and either the mix
            // is non-empty or both share a stream, so channels with no mix are grouped per stream.
            if (last != null && last.Mix == c.Mix && (c.Mix.Length > 0 || last.AudioStream == c.AudioStream)
                && last.Source == c.Source)
                groups[^1].Add(c);
            else
                groups.Add(new List<ChannelIdentity> { c });
        }
        var parts = new List<string>();
        foreach (var g in groups)
        {
            // A single number, or first-last such as "3-8".
            var range = g.Count == 1 ? $"{g[0].Number}" : $"{g[0].Number}-{g[^1].Number}";
            // An empty mix is shown as the stream's 1-based position.
            var mix = g[0].Mix.Length > 0 ? g[0].Mix : $"stream {g[0].AudioStream + 1}";
            var how = g[0].Source switch
            {
                IdentitySource.McaLabel => "MCA",
                IdentitySource.As11Layout => "AS-11",
                IdentitySource.ContainerLayout => "layout",
                IdentitySource.StreamStructure => "structure",
                IdentitySource.TrackName => "name",
                _ => "none",
            };
            // Each group reads as range, mix, its channel labels and the source tag, with ",
            // assumed" added if any member is assumed.
            parts.Add($"{range} {mix}: {string.Join(" ", g.Select(c => c.Channel.Label))} [{how}{(g.Any(c => c.Assumed) ? ", assumed" : "")}]");
        }
        // Count, declaration, then the groups separated by "; ", with any notes appended after "
        // NOTE ".
        return $"{r.Channels.Count}ch, {r.Declaration}: " + string.Join("; ", parts)
            + (r.Notes.Count > 0 ? "  NOTE " + string.Join(" ", r.Notes) : "");
    }
}
