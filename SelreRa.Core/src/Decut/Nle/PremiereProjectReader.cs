/*
 * Reads a Premiere project's XML in one streaming pass and captures each object element that
 * carries an ObjectID or ObjectUID into a dictionary for its kind, keyed by that id. Once the pass
 * ends, the ids are linked in a chain: sequence to track groups, to clip tracks, to track items,
 * to subclips, to clips, to media sources and finally to media. The result holds every Media
 * element, per-sequence track and item counts, and one reference per resolved track slot. Because
 * linking waits until the whole document is read, objects may appear in any order. A wrong root,
 * an unexpected Version, damaged XML or bad gzip data all end as PremiereFormatException.
 */
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;

namespace SelreRa.Core.Decut.Nle;

/// <summary>gunzips the prproj and reads its linking structure.  An unseen Version or a damaged document
/// is refused, not guessed.</summary>
public static class PremiereProjectReader
{
    /// <summary>The PremiereData Version this reader's element story was written against.</summary>
    public const string KnownFormat = "3";

    /// <summary>
    /// Passes the path on as the label, so every error message names the file.
    /// </summary>
    public static PremiereProject Read(string path)
    {
        using var file = File.OpenRead(path);
        using var gzip = new GZipStream(file, CompressionMode.Decompress);
        try
        {
            return Read(gzip, path);
        }
        catch (InvalidDataException exception)
        {
            throw new PremiereFormatException($"{path}: not a readable gzip project: {exception.Message}");
        }
    }

    /// <summary>
    /// The label only prefixes error messages. The stream must already be decompressed XML, or a
    /// gzip stream that decompresses while it is read.
    /// </summary>
    public static PremiereProject Read(Stream xml, string label = "")
    {
        // With DTDs prohibited and no resolver, no external entity is loaded. Whitespace nodes are
        // never seen. Characters outside the XML range in text do not throw.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null,
            IgnoreWhitespace = true, CheckCharacters = false };
        using var reader = XmlReader.Create(xml, settings);

        var version = "";
        var appVersion = "";
        var mediaByUid = new Dictionary<string, PremiereMedia>();   // Media.ObjectUID -> media
        // Keyed by a VideoMediaSource or AudioMediaSource ObjectID. The value is null when the
        // source has no Media ObjectURef.
        var mediaUidByClipMediaRef = new Dictionary<string, string?>();
        var clipByUid = new Dictionary<string, ClipRec>();          // VideoClip/AudioClip.ObjectID
        var subClipByUid = new Dictionary<string, SubClipRec>();    // SubClip.ObjectID
        var itemByUid = new Dictionary<string, Item>();             // *TrackItem.ObjectID
        var trackByUid = new Dictionary<string, TrackRec>();        // *ClipTrack.ObjectUID
        var groupByUid = new Dictionary<string, GroupRec>();        // *TrackGroup.ObjectID
        var seqByUid = new Dictionary<string, SeqRec>();            // Sequence.ObjectUID -> its logical groups
        // The linking step uses this map to name what an unresolved clip source actually points
        // at.
        var sectionKind = new Dictionary<string, string>();         // every element with an ObjectID

        try
        {
            reader.Read();
            while (!reader.EOF)
            {
                // XNode.ReadFrom leaves the reader on the node after the element it read. Calling
                // Read again would skip that node, which could be the next object.
                var consumed = false;
                if (reader.NodeType != XmlNodeType.Element) { reader.Read(); continue; }
                // Only the root sits at depth 0, so this check runs once.
                if (reader.Depth == 0)
                {
                    if (reader.LocalName != "PremiereData")
                        throw new PremiereFormatException($"{label}: not a Premiere project (root element {reader.LocalName})");
                    version = reader.GetAttribute("Version") ?? "";
                    if (version != KnownFormat)
                        throw new PremiereFormatException(
                            $"{label}: PremiereData Version=\"{version}\" has not been seen before (known: {KnownFormat}); " +
                            "the reader refuses rather than guess");
                    // Moves into the root's children rather than consuming the whole document as
                    // one element.
                    reader.Read();
                    continue;
                }

                var objectId = reader.GetAttribute("ObjectID");
                var objectUid = reader.GetAttribute("ObjectUID");
                // Read steps into this element's children, so objects nested inside plain wrappers
                // are still reached.
                if (objectId == null && objectUid == null) { reader.Read(); continue; }   // a reference or a plain property

                var name = reader.LocalName;
                // A duplicate id overwrites the earlier entry, here and in each dictionary below,
                // so the last occurrence wins.
                if (objectId != null) sectionKind[objectId] = name;
                if (name == "Project" && objectId != null) appVersion = reader.GetAttribute("Version") ?? "";

                // Each case reads the whole subtree into an XElement. Any object nested inside it
                // is never visited by the loop and is not recorded in sectionKind.
                switch (name)
                {
                    case "Media" when objectUid != null:
                        var media = Consume(reader, ref consumed);
                        mediaByUid[objectUid] = ReadMedia(objectUid, media);
                        break;

                    case "VideoMediaSource" or "AudioMediaSource" when objectId != null:
                        var source = Consume(reader, ref consumed);
                        // Maps the source's ObjectID to the ObjectUID of the Media it names.
                        mediaUidByClipMediaRef[objectId] =
                            source.Element("MediaSource")?.Element("Media")?.Attribute("ObjectURef")?.Value;
                        break;

                    case "VideoClip" or "AudioClip" when objectId != null:
                        var clip = Consume(reader, ref consumed);
                        var clipBody = clip.Element("Clip");
                        // A missing or non-numeric InPoint or OutPoint becomes 0 through Long.
                        clipByUid[objectId] = new ClipRec(
                            clipBody?.Element("Source")?.Attribute("ObjectRef")?.Value, Long(clipBody?.Element("InPoint")),
                            Long(clipBody?.Element("OutPoint")));
                        break;

                    case "SubClip" when objectId != null:
                        var sub = Consume(reader, ref consumed);
                        subClipByUid[objectId] = new SubClipRec(
                            sub.Element("Clip")?.Attribute("ObjectRef")?.Value, sub.Element("MasterClip")?.Attribute("ObjectURef")?.Value,
                            sub.Element("Name")?.Value ?? "");
                        break;

                    case "VideoClipTrackItem" or "AudioClipTrackItem" when objectId != null:
                        var item = Consume(reader, ref consumed);
                        var track = item.Element("ClipTrackItem")?.Element("TrackItem");
                        itemByUid[objectId] = new Item(name.StartsWith("Video", StringComparison.Ordinal) ? "Video" : "Audio",
                            Long(track?.Element("Start")), Long(track?.Element("End")),
                            item.Element("ClipTrackItem")?.Element("SubClip")?.Attribute("ObjectRef")?.Value);
                        break;

                    case "VideoClipTrack" or "AudioClipTrack" when objectUid != null:
                        var clipTrack = Consume(reader, ref consumed);
                        var trackItems = clipTrack.Element("ClipTrack")?.Element("ClipItems")?.Element("TrackItems");
                        // Entries are sorted by their Index attribute. A missing index counts as
                        // 0, and the stable sort keeps document order among ties. Entries without
                        // an ObjectRef are dropped.
                        var refs = trackItems?.Elements("TrackItem")
                            .OrderBy(x => (int)Long(x.Attribute("Index")))
                            .Select(x => x.Attribute("ObjectRef")?.Value)
                            .Where(v => v != null).Select(v => v!).ToList();
                        trackByUid[objectUid] = new TrackRec(
                            name.StartsWith("Video", StringComparison.Ordinal) ? "Video" : "Audio",
                            (int)Long(clipTrack.Element("ClipTrack")?.Element("Track")?.Element("Index")),
                            refs ?? new List<string>());
                        break;

                    case "VideoTrackGroup" or "AudioTrackGroup" when objectId != null:
                        var group = Consume(reader, ref consumed);
                        var tracks = group.Element("TrackGroup")?.Element("Tracks");
                        groupByUid[objectId] = new GroupRec(name.StartsWith("Video", StringComparison.Ordinal) ? "Video" : "Audio",
                            tracks?.Elements("Track").Select(t => t.Attribute("ObjectURef")?.Value)
                                .Where(v => v != null).Select(v => v!).ToList() ?? new List<string>());
                        break;

                    case "Sequence" when objectUid != null:
                        var seq = Consume(reader, ref consumed);
                        var logical = seq.Element("TrackGroups");
                        // Each TrackGroup entry is a pair, and its Second child holds the
                        // ObjectRef to the actual track group.
                        seqByUid[objectUid] = new SeqRec(seq.Element("Name")?.Value ?? "",
                            logical?.Elements("TrackGroup").Select(g => g.Element("Second")?.Attribute("ObjectRef")?.Value)
                                .Where(v => v != null).Select(v => v!).ToList() ?? new List<string>());
                        break;
                }

                // Advances only when no case consumed the element.
                if (!consumed) reader.Read();
            }
        }
        catch (XmlException exception)
        {
            // Also catches an XmlException thrown while the root is being checked, for example a
            // truncated file.
            throw new PremiereFormatException($"{label}: the project XML is damaged or truncated: {exception.Message}");
        }
        catch (InvalidDataException exception)
        {
            throw new PremiereFormatException($"{label}: not a readable gzip project: {exception.Message}");
        }

        // ---- link ----
        var references = new List<PremiereReference>();
        var sequences = new List<PremiereSequence>();
        // Sequences are processed in dictionary enumeration order.
        foreach (var (seqUid, sequence) in seqByUid)
        {
            var videoTracks = 0;
            var audioTracks = 0;
            var items = 0;
            foreach (var groupUid in sequence.GroupRefs)
            {
                // Groups and tracks that never resolved are skipped, so the counts include only
                // tracks that were found.
                if (!groupByUid.TryGetValue(groupUid, out var group)) continue;
                foreach (var trackUid in group.TrackUids)
                {
                    if (!trackByUid.TryGetValue(trackUid, out var track)) continue;
                    if (track.Kind == "Video") videoTracks++; else audioTracks++;
                    for (var slot = 0; slot < track.Items.Count; slot++)
                    {
                        var itemUid = track.Items[slot];
                        // The slot is the position in the sorted list, so it still advances past
                        // an unresolved entry.
                        if (!itemByUid.TryGetValue(itemUid, out var item)) continue;   // empty slot
                        items++;

                        // Any break in the item-to-subclip-to-clip chain leaves null here. The
                        // reference is still emitted, with in and out set to 0 and an empty name.
                        var subClip = item.SubClip != null && subClipByUid.TryGetValue(item.SubClip, out var sc) ? sc : null;
                        var clip = subClip?.ClipRef != null && clipByUid.TryGetValue(subClip.ClipRef, out var c) ? c : null;
                        PremiereMedia? media = null;
                        string? mediaUid = null;
                        // Stays Unknown when no clip or no SourceRef was found. Becomes Media when
                        // the chain reaches a Media element. Otherwise it takes the element name
                        // registered for that id, or Unresolved. For example, a VideoMediaSource
                        // with no Media ref gives a null muid, so source becomes
                        // "VideoMediaSource".
                        var source = "Unknown";
                        if (clip?.SourceRef != null)
                        {
                            if (mediaUidByClipMediaRef.TryGetValue(clip.SourceRef, out var muid) && muid != null
                                && mediaByUid.TryGetValue(muid, out var m)) { source = "Media"; media = m; mediaUid = muid; }
                            else source = sectionKind.TryGetValue(clip.SourceRef, out var kind) ? kind : "Unresolved";
                        }
                        references.Add(new PremiereReference(sequence.Name, seqUid, track.Kind, track.Index, slot, item.Start,
                            item.End, clip?.In ?? 0, clip?.Out ?? 0, subClip?.Name ?? "", source, mediaUid,
                            media?.Path, media?.RelativePath, media?.Title));
                    }
                }
            }
            sequences.Add(new PremiereSequence(seqUid, sequence.Name, videoTracks, audioTracks, items));
        }

        // Includes every Media element that was read, whether or not any reference points to it.
        return new PremiereProject(label, version, appVersion, mediaByUid.Values.ToList(), sequences, references);
    }

    /// <summary>
    /// Sets the flag before reading, and the loop relies on it to skip its own Read.
    /// </summary>
    private static XElement Consume(XmlReader reader, ref bool consumed)
    {
        consumed = true;
        return (XElement)XNode.ReadFrom(reader);
    }

    /// <summary>
    /// Any of the four path and title children that is missing yields null.
    /// </summary>
    private static PremiereMedia ReadMedia(string uid, XElement e) => new(uid,
        e.Element("ActualMediaFilePath")?.Value, e.Element("FilePath")?.Value, e.Element("RelativePath")?.Value, e.Element("Title")?.Value);
    /// <summary>
    /// An absent element, or text that is not an integer such as "12.5", yields 0.
    /// </summary>
    private static long Long(XElement? e) => e != null && long.TryParse(e.Value, out var v) ? v : 0;
    private static long Long(XAttribute? a) => a != null && long.TryParse(a.Value, out var v) ? v : 0;

    /// <summary>
    /// SubClip holds the ObjectRef to the SubClip element, or null.
    /// </summary>
    private sealed record Item(string Kind, long Start, long End, string? SubClip);
    private sealed record SubClipRec(string? ClipRef, string? MasterClipUid, string Name);
    private sealed record ClipRec(string? SourceRef, long In, long Out);
    /// <summary>
    /// Items holds track-item ObjectIDs in slot order.
    /// </summary>
    private sealed record TrackRec(string Kind, int Index, List<string> Items);
    private sealed record GroupRec(string Kind, List<string> TrackUids);
    private sealed record SeqRec(string Name, List<string> GroupRefs);
}
