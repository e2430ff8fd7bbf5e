/*
 * Builds a list of sound tracks and their per-channel labels from parsed MXF header metadata. From
 * first indexes every soundfield and group label set by its link ID. It then walks each wave, AES3
 * or sound descriptor, reading its track ID, channel count and channel assignment, and follows its
 * sub-descriptor references to channel label sets. Each channel label's soundfield link, and that
 * soundfield's group links, are resolved through the index. Tracks are sorted by linked track ID
 * and numbered by position, and LabelFor falls back to channel ID 0 for a mono track.
 */
namespace SelreRa.Core.Mxf;

/// <summary>One channel inside a multi-channel audio MXF track: the clip designator (ChannelLabel),
/// the soundfield / configuration symbol it sits in (quad, 5.1, stereo...) and its spoken-language
/// group.</summary>
public sealed record MxfChannelLabel(int ChannelId, string Symbol, string Name, string Language,
    string SoundfieldSymbol, string SoundfieldName, string SoundfieldLanguage,
    IReadOnlyList<string> GroupSymbols, string GroupLanguage) { }

/// <summary>A sound track (WAVE/AES3/Sound descriptor) and its ordered channel labels.</summary>
public sealed record MxfSoundTrack(int Order, int TrackId, int Channels, byte[]? ChannelAssignment,
    IReadOnlyList<MxfChannelLabel> Labels)
{
    /// <summary>Label for a 1-based channel; mono stored either as 1 or as 0.</summary>
    public MxfChannelLabel? LabelFor(int channel) =>
        Labels.FirstOrDefault(l => l.ChannelId == channel)
        ?? (Channels == 1 && channel == 1 ? Labels.FirstOrDefault(l => l.ChannelId == 0) : null);
}

/// <summary>Reads the MXF's own audio dictionary from the essence metadata: per-track sound
/// descriptors, their RIFF channel assignment and each channel's ChannelLabel → SoundfieldLabel
/// → GroupLabel chain. The layout names are the ones authored in the MXF, not invented from a
/// count.</summary>
public static class MxfAudioLabels
{
    // SMPTE RP 210 descriptor sets.
    static byte[] UL(string dotted) => Convert.FromHexString(dotted.Replace(".", ""));
    static readonly byte[] WaveDescriptor = UL("06.0E.2B.34.02.53.01.01.0D.01.01.01.01.01.48.00");
    static readonly byte[] Aes3Descriptor = UL("06.0E.2B.34.02.53.01.01.0D.01.01.01.01.01.47.00");
    static readonly byte[] SoundDescriptor = UL("06.0E.2B.34.02.53.01.01.0D.01.01.01.01.01.42.00");
    static readonly byte[] ChannelLabelSet = UL("06.0E.2B.34.02.53.01.01.0D.01.01.01.01.03.30.00");
    static readonly byte[] SoundfieldLabelSet = UL("06.0E.2B.34.02.53.01.01.0D.01.01.01.01.03.61.00");
    static readonly byte[] GroupLabelSet = UL("06.0E.2B.34.02.53.01.01.0D.01.01.01.01.03.60.00");
    /// <summary>
    /// Property keys handed to md.Get to pull single values out of a set, unlike the set keys above
    /// that IsSet matches against.
    /// </summary>
    static readonly byte[] LinkedTrackIdUl = UL("06.0E.2B.34.01.01.01.01.03.01.08.10.00.00.00.00");
    static readonly byte[] ChannelCountUl = UL("06.0E.2B.34.01.01.01.01.04.02.03.01.00.00.00.00");
    static readonly byte[] ChannelAssignmentUl = UL("06.0E.2B.34.01.01.01.09.04.02.01.06.04.00.00.00");
    static readonly byte[] SubDescriptorsUl = UL("06.0E.2B.34.01.01.01.01.06.10.02.01.00.00.00.00");
    static readonly byte[] TagSymbolUl = UL("06.0E.2B.34.01.01.01.01.03.01.09.01.03.01.00.00");
    static readonly byte[] TagNameUl = UL("06.0E.2B.34.01.01.01.01.03.01.09.01.03.02.00.00");
    static readonly byte[] GroupLinksUl = UL("06.0E.2B.34.01.01.01.01.03.01.09.01.03.03.00.00");
    static readonly byte[] LinkIdUl = UL("06.0E.2B.34.01.01.01.01.03.01.0A.01.03.10.00.00");
    static readonly byte[] SoundfieldLinkUl = UL("06.0E.2B.34.01.01.01.01.03.01.09.01.03.05.00.00");
    static readonly byte[] ChannelIdUl = UL("06.0E.2B.34.01.01.01.01.03.01.09.01.07.05.00.00");
    static readonly byte[] LanguageUl = UL("06.0E.2B.34.01.01.01.09.07.01.03.00.00.00.00.00");

    /// <summary>
    /// A null metadata result reaches From, which turns it into an empty list.
    /// </summary>
    public static IReadOnlyList<MxfSoundTrack> Read(string path) => From(MxfHeaderMetadata.Read(path));

    public static IReadOnlyList<MxfSoundTrack> From(MxfHeaderMetadata? md)
    {
        if (md == null) return Array.Empty<MxfSoundTrack>();
        // Soundfield and group labels share one index keyed by link ID. TryAdd keeps the first set
        // seen for a repeated ID, and sets without a 16-byte link ID are left out.
        var labelByLink = new Dictionary<Guid, MxfHeaderMetadata.LocalSet>();
        foreach (var s in md.Sets)
            if ((MxfHeaderMetadata.IsSet(s, SoundfieldLabelSet) || MxfHeaderMetadata.IsSet(s, GroupLabelSet))
                && Uuid(md.Get(s, LinkIdUl)) is { } id)
                labelByLink.TryAdd(id, s);

        // Tracks are gathered in set order here and only sorted and numbered at the end.
        var raw = new List<(int Id, int Count, byte[]? Assign, List<MxfChannelLabel> Labels)>();
        foreach (var s in md.Sets.Where(s => MxfHeaderMetadata.IsSet(s, WaveDescriptor)
                                          || MxfHeaderMetadata.IsSet(s, Aes3Descriptor)
                                          || MxfHeaderMetadata.IsSet(s, SoundDescriptor)))
        {
            // A missing track ID or channel count becomes 0 rather than failing the read.
            var id = (int)(MxfHeaderMetadata.UInt(md.Get(s, LinkedTrackIdUl)) ?? 0);
            var count = (int)(MxfHeaderMetadata.UInt(md.Get(s, ChannelCountUl)) ?? 0);
            // The assignment is kept only when it is exactly 16 bytes long; any other length gives
            // null.
            var assign = md.Get(s, ChannelAssignmentUl) is { Length: 16 } a ? a : null;

            var labels = new List<MxfChannelLabel>();
            foreach (var u in MxfHeaderMetadata.Refs(md.Get(s, SubDescriptorsUl)))
            {
                // References that do not resolve, or point at something other than a channel label
                // set, are skipped, so Labels can hold fewer entries than Count.
                if (!md.ByUid.TryGetValue(u, out var cl) || !MxfHeaderMetadata.IsSet(cl, ChannelLabelSet)) continue;
                // These stay empty when the channel has no soundfield link or the link is not in
                // the index.
                string sfSym = "", sfName = "", sfLang = "", gLang = "";
                var gSyms = new List<string>();
                if (Uuid(md.Get(cl, SoundfieldLinkUl)) is { } sfu
                    && labelByLink.TryGetValue(sfu, out var sf))
                {
                    sfSym = Text(md.Get(sf, TagSymbolUl));
                    sfName = Text(md.Get(sf, TagNameUl));
                    sfLang = Ascii(md.Get(sf, LanguageUl));
                    // Group links that are not in the index are skipped without adding a symbol.
                    foreach (var gu in Uuids(md.Get(sf, GroupLinksUl)))
                        if (labelByLink.TryGetValue(gu, out var g))
                        {
                            gSyms.Add(Text(md.Get(g, TagSymbolUl)));
                            // Language comes from the first group that has a non-empty one. For
                            // groups A with no language and B with "en", the first pass leaves
                            // gLang empty and the second sets it to "en".
                            if (gLang.Length == 0)
                                gLang = Ascii(md.Get(g, LanguageUl));
                        }
                }
                // A missing channel ID becomes 0, which LabelFor accepts as channel 1 on a mono
                // track.
                labels.Add(new MxfChannelLabel(
                    (int)(MxfHeaderMetadata.UInt(md.Get(cl, ChannelIdUl)) ?? 0),
                    Text(md.Get(cl, TagSymbolUl)), Text(md.Get(cl, TagNameUl)),
                    Ascii(md.Get(cl, LanguageUl)),
                    sfSym, sfName, sfLang, gSyms, gLang));
            }
            raw.Add((id, count, assign, labels));
        }
        // OrderBy is stable, so equal track IDs keep their set order. Order is the sorted
        // position, so IDs 3 and 1 yield Order 0 for track 1 and Order 1 for track 3.
        return raw.OrderBy(t => t.Id).Select((t, i) =>
            new MxfSoundTrack(i, t.Id, t.Count, t.Assign, t.Labels)).ToList();
    }

    /// <summary>
    /// Decodes UTF-16 and trims it, with null giving an empty string.
    /// </summary>
    static string Text(byte[]? v) => MxfHeaderMetadata.Utf16(v)?.Trim() ?? "";
    /// <summary>
    /// Strips trailing NUL padding before trimming whitespace.
    /// </summary>
    static string Ascii(byte[]? v) => v == null ? "" : System.Text.Encoding.ASCII.GetString(v).TrimEnd('\0').Trim();
    /// <summary>
    /// The Guid is used only as a dictionary key, so identical 16-byte values always produce equal
    /// keys.
    /// </summary>
    static Guid? Uuid(byte[]? v) => v is { Length: 16 } ? new Guid(v) : null;
    static IEnumerable<Guid> Uuids(byte[]? v)
    {
        // A value of exactly 16 bytes is taken as one bare UUID, and anything else is parsed as a
        // reference batch by Refs.
        if (v is { Length: 16 }) { yield return new Guid(v); yield break; }
        foreach (var u in MxfHeaderMetadata.Refs(v)) yield return u;
    }
}
