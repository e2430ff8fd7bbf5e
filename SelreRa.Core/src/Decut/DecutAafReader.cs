/*
 * Opens a compound file, loads its root object, and walks the header, the content storage and the
 * mob collection into a dictionary keyed by hex mob id. Source mobs carrying locator URLs become
 * media entries. Each composition mob's slots are then read in order: a timecode slot sets the
 * start timecode, and picture or sound slots become numbered tracks whose source clips are laid
 * end to end by length. For each clip, UrlOf follows source references through other mobs to a
 * file URL. Load, Child and Children rebuild objects from each storage's properties stream on
 * every lookup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SelreRa.Core.Decut;

/// <summary>
/// Reads the compositions and the media of an AAF file from its structured storage: every object
/// is a storage whose "properties" stream lists (pid, stored form, length) entries followed by the
/// values; strong references name child storages, and reference vectors and sets keep their
/// element keys in an "index" stream beside the elements.
/// </summary>
public static class DecutAafReader
{
    // Stored forms.
    const ushort SfData = 0x82;
    /// <summary>
    /// Matched against the form word of each property entry: data values are read as strings, a
    /// strong reference names one child storage, vectors and sets name an indexed family of
    /// storages, and a weak reference holds a key.
    /// </summary>
    const ushort SfStrongRef = 0x22;
    const ushort SfStrongVector = 0x32;
    const ushort SfStrongSet = 0x3A;
    const ushort SfWeakRef = 0x02;

    // Property ids.
    const ushort PidHeader = 0x0002;
    /// <summary>
    /// Looked up in each object's Props; the code fixes which object each pid is read on, for
    /// example mobs on the content storage and slots on each mob.
    /// </summary>
    const ushort PidContent = 0x3B03;
    const ushort PidMobs = 0x1901;
    const ushort PidMobId = 0x4401;
    const ushort PidMobName = 0x4402;
    const ushort PidSlots = 0x4403;
    const ushort PidSlotId = 0x4801;
    const ushort PidSlotName = 0x4802;
    const ushort PidSegment = 0x4803;
    const ushort PidEditRate = 0x4B01;
    const ushort PidDataDef = 0x0201;
    const ushort PidLength = 0x0202;
    const ushort PidComponents = 0x1001;
    const ushort PidSourceId = 0x1101;
    const ushort PidSourceSlotId = 0x1102;
    const ushort PidStartTime = 0x1201;
    const ushort PidTimecodeStart = 0x1501;
    const ushort PidTimecodeFps = 0x1502;
    const ushort PidTimecodeDrop = 0x1503;
    const ushort PidEssenceDescription = 0x4701;
    const ushort PidLocator = 0x2F01;
    const ushort PidFileDescriptors = 0x3F01;
    const ushort PidUrl = 0x4001;

    // Class ids differ only in their seventh byte (0D010101-0101-xx00-060E2B34...).
    const byte ClassSequence = 0x0F;
    /// <summary>
    /// Compared with Obj.Class, which yields 0 for a clsid of any other shape, so an unknown class
    /// matches none of these.
    /// </summary>
    const byte ClassSourceClip = 0x11;
    const byte ClassTimecode = 0x14;
    const byte ClassCompositionMob = 0x35;
    const byte ClassSourceMob = 0x37;

    /// <summary>
    /// One object rebuilt from one storage, with its properties keyed by pid as stored form plus
    /// raw bytes; Load builds a fresh one on every call.
    /// </summary>
    sealed class Obj
    {
        public required CfbEntry Storage;
        public readonly Dictionary<ushort, (ushort Form, byte[] Value)> Props = new();
        /// <summary>
        /// The varying byte is read only when bytes 0, 3, 8 and 9 of a 16-byte clsid hold the fixed
        /// values; any other clsid gives 0.
        /// </summary>
        public byte Class => Storage.Clsid.Length == 16 && Storage.Clsid[0] == 0x01 && Storage.Clsid[3] == 0x0D
            && Storage.Clsid[8] == 0x06 && Storage.Clsid[9] == 0x0E ? Storage.Clsid[7] : (byte)0;
    }

    /// <summary>
    /// Read loads each mob once, with its hex id, its name (empty when absent), its class byte, its
    /// object and its slots.
    /// </summary>
    sealed record Mob(string Id, string Name, byte Class, Obj Object, IReadOnlyList<Obj> Slots);

    public static AafRead Read(string path)
    {
        // The file stays open for the whole walk because child storages and streams are read as
        // the walk reaches them.
        using var cf = CompoundFile.Open(path);
        var notes = new List<string>();
        var root = Load(cf.Root);
        // A file without a header or a content storage throws; from here on, any other missing
        // part is skipped instead.
        var header = Child(root, PidHeader) ?? throw new InvalidDataException("This AAF has no header.");
        var content = Child(header, PidContent) ?? throw new InvalidDataException("This AAF has no content storage.");
        var mobs = new Dictionary<string, Mob>(StringComparer.Ordinal);
        // A repeated mob id overwrites the earlier mob, so the last one wins.
        foreach (var m in Children(content, PidMobs))
        {
            var id = MobIdOf(m, PidMobId);
            if (id is null) { notes.Add("A mob without an id was skipped."); continue; }
            mobs[id] = new Mob(id, Str(m, PidMobName) ?? "", m.Class, m, Children(m, PidSlots));
        }

        var media = new List<AafMedia>();
        // Only source mobs with at least one URL are listed as media.
        foreach (var m in mobs.Values.Where(x => x.Class == ClassSourceMob))
        {
            var urls = Urls(m);
            if (urls.Count > 0) media.Add(new AafMedia(m.Id, m.Name, urls));
        }

        var compositions = new List<AafComposition>();
        foreach (var comp in mobs.Values.Where(x => x.Class == ClassCompositionMob))
        {
            var clips = new List<AafClip>();
            double fps = 0;
            string startTc = "";
            int pictures = 0, sounds = 0;
            foreach (var slot in comp.Slots)
            {
                var seg = Child(slot, PidSegment);
                if (seg is null) continue;
                var rate = Rational(slot, PidEditRate);
                var kind = Kind(seg);
                // A timecode, whether it is the segment itself or sits inside a sequence, only
                // sets the start timecode; if several slots carry one, the last read wins, and
                // such slots take no track number.
                if (seg.Class == ClassTimecode || Components(seg).Any(c => c.Class == ClassTimecode))
                {
                    var tc = seg.Class == ClassTimecode ? seg : Components(seg).First(c => c.Class == ClassTimecode);
                    startTc = Timecode(tc);
                    continue;
                }
                // A slot whose data definition is neither picture nor sound is skipped without
                // using a track number.
                if (kind is null) continue;
                // Tracks are numbered per kind in slot order, so the first picture slot is V1 and
                // the second sound slot is A2.
                string track = kind == 'V' ? "V" + (++pictures).ToString(CultureInfo.InvariantCulture)
                    : "A" + (++sounds).ToString(CultureInfo.InvariantCulture);
                // The composition rate is the edit rate of the first picture slot that has a
                // positive one; with no such slot it stays 0.
                if (kind == 'V' && fps == 0 && rate > 0) fps = rate;
                var slotName = Str(slot, PidSlotName) ?? "";
                // A clip's position is the sum of the lengths of every component before it,
                // non-clip ones included, so a component of 24 followed by a clip puts the clip at
                // 24; a missing length counts as 0.
                long position = 0;
                foreach (var c in Components(seg))
                {
                    var length = Int64(c, PidLength) ?? 0;
                    // Only source clips naming a source mob id become clips, and ids made only of
                    // zeros are passed over; other components just advance the position.
                    if (c.Class == ClassSourceClip && MobIdOf(c, PidSourceId) is { } source && !IsZero(source))
                    {
                        var target = mobs.GetValueOrDefault(source);
                        // The URL search starts at the referenced slot of the target mob; when the
                        // target is not in the file, the clip keeps its source id and an empty
                        // name.
                        var url = target is null ? null : UrlOf(target, (uint)(UInt32(c, PidSourceSlotId) ?? 0), mobs, 0);
                        clips.Add(new AafClip(track, slotName, position, length, source,
                            Int64(c, PidStartTime) ?? 0, url!, target?.Name ?? ""));
                    }
                    position += length;
                }
            }
            compositions.Add(new AafComposition(comp.Name, comp.Id, fps, startTc, clips));
        }
        return new AafRead(compositions, media, notes);
    }

    /// <summary>The local paths a locator URL may stand for, the plainest reading last.</summary>
    public static IReadOnlyList<string> PathCandidates(string url)
    {
        // A URL that is not a file URL is tried as given first; then the FromUrl result with
        // backslashes turned to slashes when it has any, and last that result unchanged, with
        // duplicates removed.
        var list = new List<string>();
        if (!url.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) list.Add(url);
        var plain = DecutTimelineReader.FromUrl(url);
        if (plain.Contains('\\')) list.Add(plain.Replace('\\', '/'));
        list.Add(plain);
        return list.Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>A master or composition clip's media: follow the referenced slot down to a
    /// source mob that names its file.</summary>
    static string? UrlOf(Mob mob, uint slotId, Dictionary<string, Mob> mobs, int depth)
    {
        // The walk stops after eight hops so a cycle of references cannot recurse without end; the
        // result is then null.
        if (depth > 8) return null;
        // A source mob that names files ends the walk with its first URL; any other mob passes the
        // search on.
        if (mob.Class == ClassSourceMob && Urls(mob) is { Count: > 0 } own) return own[0];
        // Falls back to the first slot when no slot has the requested id, for example id 0 when
        // the clip gave none.
        var slot = mob.Slots.FirstOrDefault(s => UInt32(s, PidSlotId) == slotId) ?? mob.Slots.FirstOrDefault();
        var seg = slot is null ? null : Child(slot, PidSegment);
        if (seg is null) return null;
        // Only the first source clip whose target mob is in the file is followed.
        foreach (var c in Components(seg))
            if (c.Class == ClassSourceClip && MobIdOf(c, PidSourceId) is { } next && mobs.TryGetValue(next, out var m))
                return UrlOf(m, (uint)(UInt32(c, PidSourceSlotId) ?? 0), mobs, depth + 1);
        return null;
    }

    static List<string> Urls(Mob m)
    {
        var urls = new List<string>();
        var desc = Child(m.Object, PidEssenceDescription);
        if (desc is null) return urls;
        // URLs come from the descriptor itself, then from each file descriptor beneath it, without
        // repeats.
        foreach (var d in new[] { desc }.Concat(Children(desc, PidFileDescriptors)))
            foreach (var loc in Children(d, PidLocator))
                if (Str(loc, PidUrl) is { Length: > 0 } u && !urls.Contains(u)) urls.Add(u);
        return urls;
    }

    /// <summary>
    /// A sequence yields its components; any other segment is treated as a list holding just
    /// itself.
    /// </summary>
    static IReadOnlyList<Obj> Components(Obj seg) => seg.Class == ClassSequence ? Children(seg, PidComponents) : [seg];

    /// <summary>'V' for picture, 'A' for sound, null for anything else, from the component's data
    /// definition (a weak reference keyed by the definition's id).</summary>
    static char? Kind(Obj o)
    {
        // The value holds the key size at byte 4 and the key from byte 5 on; a value that is
        // short, truncated, or has a key under 16 bytes gives no kind.
        if (!o.Props.TryGetValue(PidDataDef, out var p) || p.Form != SfWeakRef || p.Value.Length < 5) return null;
        int size = p.Value[4];
        if (p.Value.Length < 5 + size || size < 16) return null;
        var key = p.Value.AsSpan(5, 16);
        // Two key forms are recognised by their first four bytes; in the first form, key byte 5
        // separates picture from sound.
        if (key[0] == 0x02 && key[1] == 0x02 && key[2] == 0x03 && key[3] == 0x01)
            return key[5] == 0x01 ? 'V' : key[5] == 0x02 ? 'A' : null;
        if (key[0] == 0xE1 && key[1] == 0x8C && key[2] == 0x3C && key[3] == 0x6F) return 'V';
        if (key[0] == 0xE1 && key[1] == 0xEB && key[2] == 0xE1 && key[3] == 0x78) return 'A';
        return null;
    }

    static string Timecode(Obj tc)
    {
        var start = Int64(tc, PidTimecodeStart) ?? 0;
        var fps = (int)(UInt16(tc, PidTimecodeFps) ?? 0);
        // A missing or zero rate gives an empty timecode.
        if (fps <= 0) return "";
        bool drop = tc.Props.TryGetValue(PidTimecodeDrop, out var d) && d.Value.Length > 0 && d.Value[0] != 0;
        // Frames are the start modulo the rate, and seconds are the rest: a start of 90125 at 25
        // fps gives 01:00:05:00; the drop flag only changes the last separator to ';'.
        long f = start % fps, s = start / fps;
        return string.Create(CultureInfo.InvariantCulture, $"{s / 3600:00}:{s / 60 % 60:00}:{s % 60:00}{(drop ? ';' : ':')}{f:00}");
    }

    static Obj Load(CfbEntry storage)
    {
        var o = new Obj { Storage = storage };
        var stream = storage.Stream("properties");
        if (stream is null) return o;
        var b = stream.Read();
        if (b.Length < 4) return o;
        // The count sits at offset 2, followed by that many six-byte entries of pid, form and
        // length; the values are packed in entry order right after them, so three entries put the
        // first value at 22.
        int count = BitConverter.ToUInt16(b, 2);
        int at = 4 + count * 6;
        for (int i = 0; i < count && 4 + i * 6 + 6 <= b.Length; i++)
        {
            var pid = BitConverter.ToUInt16(b, 4 + i * 6);
            var form = BitConverter.ToUInt16(b, 6 + i * 6);
            int len = BitConverter.ToUInt16(b, 8 + i * 6);
            // A value running past the end stops the reading, and the entries read so far are
            // kept.
            if (at + len > b.Length) break;
            // Copied out so each property owns its bytes; a repeated pid keeps the later value.
            o.Props[pid] = (form, b.AsSpan(at, len).ToArray());
            at += len;
        }
        return o;
    }

    /// <summary>
    /// Names and strings are UTF-16 with trailing NULs removed.
    /// </summary>
    static string Name(byte[] value) => System.Text.Encoding.Unicode.GetString(value).TrimEnd('\0');

    static Obj? Child(Obj o, ushort pid)
    {
        // The value of a strong reference is the name of the child storage.
        if (!o.Props.TryGetValue(pid, out var p) || p.Form != SfStrongRef) return null;
        var s = o.Storage.Storage(Name(p.Value));
        return s is null ? null : Load(s);
    }

    static IReadOnlyList<Obj> Children(Obj o, ushort pid)
    {
        if (!o.Props.TryGetValue(pid, out var p) || (p.Form != SfStrongVector && p.Form != SfStrongSet)) return [];
        var name = Name(p.Value);
        // Elements live in storages named after the property, with the element key in hex inside
        // braces: name X with key 26 gives 'X{1a}'; the keys are listed in the '<name> index'
        // stream.
        var index = o.Storage.Stream(name + " index")?.Read();
        if (index is null || index.Length < 12) return [];
        // The count sits at offset 0. Vector entries are 4 bytes starting at 12; set entries start
        // at 15 and are 8 bytes plus the key size stored at byte 14, with the local key read
        // first.
        var count = BitConverter.ToUInt32(index, 0);
        int entry = 4, at = 12;
        if (p.Form == SfStrongSet)
        {
            if (index.Length < 15) return [];
            entry = 8 + index[14];
            at = 15;
        }
        var list = new List<Obj>();
        // Stops at the count or at the end of the index, whichever comes first; missing element
        // storages are skipped, so the list may be shorter than the count.
        for (uint i = 0; i < count && at + 4 <= index.Length; i++, at += entry)
        {
            var key = BitConverter.ToUInt32(index, at);
            var s = o.Storage.Storage(name + "{" + key.ToString("x", CultureInfo.InvariantCulture) + "}");
            if (s is not null) list.Add(Load(s));
        }
        return list;
    }

    /// <summary>
    /// Only data-form values are read as strings.
    /// </summary>
    static string? Str(Obj o, ushort pid) =>
        o.Props.TryGetValue(pid, out var p) && p.Form == SfData ? Name(p.Value) : null;

    /// <summary>
    /// The numeric readers take the leading bytes without checking the stored form and return null
    /// only when the value is too short.
    /// </summary>
    static long? Int64(Obj o, ushort pid) =>
        o.Props.TryGetValue(pid, out var p) && p.Value.Length >= 8 ? BitConverter.ToInt64(p.Value, 0) : null;

    static uint? UInt32(Obj o, ushort pid) =>
        o.Props.TryGetValue(pid, out var p) && p.Value.Length >= 4 ? BitConverter.ToUInt32(p.Value, 0) : null;

    static ushort? UInt16(Obj o, ushort pid) =>
        o.Props.TryGetValue(pid, out var p) && p.Value.Length >= 2 ? BitConverter.ToUInt16(p.Value, 0) : null;

    /// <summary>
    /// Stored as numerator, then denominator; a zero denominator or a short value gives 0, while
    /// 24000/1001 gives about 23.976.
    /// </summary>
    static double Rational(Obj o, ushort pid) =>
        o.Props.TryGetValue(pid, out var p) && p.Value.Length >= 8 && BitConverter.ToInt32(p.Value, 4) != 0
            ? BitConverter.ToInt32(p.Value, 0) / (double)BitConverter.ToInt32(p.Value, 4) : 0;

    /// <summary>
    /// The first 32 bytes become lower-case hex, so equal ids are equal keys in the mob dictionary.
    /// </summary>
    static string? MobIdOf(Obj o, ushort pid) =>
        o.Props.TryGetValue(pid, out var p) && p.Value.Length >= 32 ? Convert.ToHexString(p.Value, 0, 32).ToLowerInvariant() : null;

    static bool IsZero(string hex) => hex.All(ch => ch == '0');
}
