/*
 * Builds an AS-11 summary from parsed MXF header metadata: it finds the material package and walks
 * its tracks, taking start timecode, timecode base and drop flag from the first timecode component
 * with a usable base. A timeline track whose DM segments point at a segmentation framework
 * supplies the edit rate and the part list, with each part's offset taken from the running sum of
 * component durations. Core and UK-DPP framework sets found anywhere in the header then fill the
 * scalar fields. The result is an immutable record, and Timecode formats frame positions against
 * its start timecode.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelreRa.Core.Mxf;

/// <summary>
/// AS-11 presence: residual Descriptive Metadata sets (DMS-1) in the header partition.
/// </summary>
public sealed record As11Metadata
{
    // ---- core scalars ----
    public string ShimName { get; init; } = "";
    public int EditRateNum { get; init; }
    /// <summary>
    /// Defaults to 1 so Fps stays defined when no edit rate is found; Fps returns 0 for a
    /// non-positive denominator, and 30000/1001 gives about 29.97.
    /// </summary>
    public int EditRateDen { get; init; } = 1;
    public double Fps => EditRateDen > 0 ? (double)EditRateNum / EditRateDen : 0;
    public long StartTimecode { get; init; }       // frame count from 00:00:00:00
    public int TimecodeBase { get; init; }         // nominal fps of the timecode (25/30/60)
    public bool DropFrame { get; init; }
    /// <summary>
    /// Holds the segment sequence's own duration when present, otherwise the summed durations of
    /// its components.
    /// </summary>
    public long SegmentationDuration { get; init; } // frames
    public IReadOnlyList<As11Segment> Segments { get; init; } = Array.Empty<As11Segment>();

    // ---- UK-DPP additions ----
    public long? LineUpStart { get; init; }
    /// <summary>
    /// The nullable fields read from the UK-DPP set stay null when that set is absent;
    /// AudioTrackLayout comes from the core set instead.
    /// </summary>
    public long? IdentClockStart { get; init; }
    public int? DeclaredParts { get; init; }
    public long? DeclaredProgrammeDuration { get; init; }
    public int? LoudnessStandard { get; init; }
    public int? AudioTrackLayout { get; init; }
    public string PrimaryAudioLanguage { get; init; } = "";
    public string SecondaryAudioLanguage { get; init; } = "";
    public string TertiaryAudioLanguage { get; init; } = "";
    public bool? AudioDescriptionPresent { get; init; }
    public int? AudioDescriptionType { get; init; }

    /// <summary>True when UK-DPP fields are declared (line-up or ident present).</summary>
    public bool IsUkDpp => LineUpStart is not null || IdentClockStart is not null || DeclaredParts is not null;

    // Label → UL prefixes
    static readonly byte[] MaterialPackage = L("");
    static readonly byte[] TimelineTrack = L("");
    static readonly byte[] TimecodeComponent = L("");
    static readonly byte[] DmSegment = L("");
    static readonly byte[] Filler = L("");
    static readonly byte[] DmAs11Core = L("");
    static readonly byte[] DmAs11Segmentation = L("");
    static readonly byte[] DmAs11UkDpp = L("");

    static readonly byte[] ShimNameUl = L("");
    static readonly byte[] PartNumberUl = L("");
    static readonly byte[] PartTotalUl = L("");
    static readonly byte[] LineUpStartUl = L("");
    static readonly byte[] IdentClockStartUl = L("");
    static readonly byte[] TotalPartsUl = L("");
    static readonly byte[] TotalDurationUl = L("");
    static readonly byte[] LoudnessUl = L("");
    static readonly byte[] AudioTrackLayoutUl = L("");
    static readonly byte[] PrimaryAudioLanguageUl = L("");
    static readonly byte[] SecondaryAudioLanguageUl = L("");
    static readonly byte[] TertiaryAudioLanguageUl = L("");
    static readonly byte[] AudioDescriptionPresentUl = L("");
    static readonly byte[] AudioDescriptionTypeUl = L("");

    /// <summary>
    /// Strips dots and decodes the rest as hex; Convert.FromHexString throws on odd-length or
    /// non-hex text, which would fail type initialisation.
    /// </summary>
    static byte[] L(string hex) => Convert.FromHexString(hex.Replace(".", ""));

    /// <summary>
    /// Two-byte local tags that address properties inside the local sets.
    /// </summary>
    const ushort TracksTag = 0x4403, SequenceTag = 0x4803, EditRateTag = 0x4B01, ComponentsTag = 0x1001;
    const ushort DurationTag = 0x0202, FrameworkTag = 0x6101, StartTimecodeTag = 0x1501, TimecodeBaseTag = 0x1502;
    const ushort DropFrameTag = 0x1503;

    /// <summary>
    /// A null from the header reader passes through as null.
    /// </summary>
    public static As11Metadata? Read(string path) => From(MxfHeaderMetadata.Read(path));

    public static As11Metadata? From(MxfHeaderMetadata? md)
    {
        if (md is null) return null;

        var material = md.Sets.FirstOrDefault(s => MxfHeaderMetadata.IsSet(s, MaterialPackage));
        // Without a material package there are no tracks to walk, so the file is treated as not
        // AS-11.
        if (material is null) return null;

        // These defaults survive into the record when no timecode or segment track supplies
        // values.
        int num = 0, den = 1;
        long startTc = 0;
        int tcBase = 0;
        bool drop = false;
        long declaredTotal = 0;
        var segments = new List<As11Segment>();
        bool foundShim = false;

        // Tracks → timecode + AS-11 segment sequence.
        foreach (var uid in MxfHeaderMetadata.Refs(material.Get(TracksTag)))
        {
            // Track references that do not resolve to a set are skipped, as are tracks without a
            // resolvable sequence.
            if (!md.ByUid.TryGetValue(uid, out var track)) continue;
            MxfHeaderMetadata.LocalSet? seq = null;
            if (MxfHeaderMetadata.Ref(track.Get(SequenceTag)) is { } seqId && md.ByUid.TryGetValue(seqId, out var s))
                seq = s;
            if (seq is null) continue;

            // Unresolved component references are dropped and the order is kept, which the offset
            // cursor below depends on.
            var comps = MxfHeaderMetadata.Refs(seq.Get(ComponentsTag))
                .Select(c => md.ByUid.TryGetValue(c, out var cs) ? cs : null)
                .Where(c => c is not null).Select(c => c!).ToList();

            // Timecode component → start timecode + nominal frame rate.
            var tc = comps.FirstOrDefault(c => MxfHeaderMetadata.IsSet(c, TimecodeComponent));
            // The tcBase == 0 guard keeps the first component with a nonzero base; a component
            // whose base reads as 0 can be replaced by a later one.
            if (tc is not null && tcBase == 0)
            {
                startTc = MxfHeaderMetadata.I64(tc.Get(StartTimecodeTag)) ?? 0;
                tcBase = (int)(MxfHeaderMetadata.UInt(tc.Get(TimecodeBaseTag)) ?? 0);
                drop = (MxfHeaderMetadata.UInt(tc.Get(DropFrameTag)) ?? 0) != 0;
                // This track's edit rate is used only if no rate has been set yet.
                if (MxfHeaderMetadata.Rational(track.Get(EditRateTag)) is { } edt && num == 0)
                    (num, den) = edt;
            }

            // AS-11 segment sequence.
            if (MxfHeaderMetadata.IsSet(track, TimelineTrack) && comps.Count > 0
                && comps.Any(c => MxfHeaderMetadata.IsSet(c, DmSegment)
                    && MxfHeaderMetadata.Ref(c.Get(FrameworkTag)) is { } f
                    && md.ByUid.TryGetValue(f, out var dm3) && MxfHeaderMetadata.IsSet(dm3, DmAs11Segmentation)))
            {
                // Marks the file as AS-11 even if no core framework set exists.
                foundShim = true;
                // The segment track's edit rate overrides any rate taken from the timecode track.
                if (MxfHeaderMetadata.Rational(track.Get(EditRateTag)) is { } edr) (num, den) = edr;

                // With component durations 100 (filler), 500 (part 1 of 2) and 200 (part 2 of 2),
                // the parts start at 100 and 600 and the cursor ends at 800.
                long cursor = 0;
                foreach (var c in comps)
                {
                    // A missing duration counts as 0 frames, so that component adds nothing to
                    // later offsets.
                    long dur = MxfHeaderMetadata.I64(c.Get(DurationTag)) ?? 0;
                    if (MxfHeaderMetadata.IsSet(c, DmSegment)
                        && MxfHeaderMetadata.Ref(c.Get(FrameworkTag)) is { } fid
                        && md.ByUid.TryGetValue(fid, out var fw))
                    {
                        // A missing part number or total becomes 0.
                        int pn = (int)(MxfHeaderMetadata.UInt(md.Get(fw, PartNumberUl)) ?? 0);
                        int pt = (int)(MxfHeaderMetadata.UInt(md.Get(fw, PartTotalUl)) ?? 0);
                        segments.Add(new As11Segment(pn, pt, cursor, dur));
                    }
                    // Every component advances the cursor, not only DM segments, so fillers shift
                    // the following offsets.
                    cursor += dur;
                }
                // If several tracks qualify, the last one sets this value, while segments from all
                // of them accumulate.
                declaredTotal = MxfHeaderMetadata.I64(seq.Get(DurationTag)) ?? cursor;
            }
        }

        // DMS-1 payloads (core + optional UK-DPP).
        var core = md.Sets.FirstOrDefault(s => MxfHeaderMetadata.IsSet(s, DmAs11Core));
        var dpp = md.Sets.FirstOrDefault(s => MxfHeaderMetadata.IsSet(s, DmAs11UkDpp));
        // A file with neither a core set nor a segmentation track is reported as not AS-11.
        if (core is null && !foundShim) return null;

        return new As11Metadata
        {
            ShimName = core is null ? "" : MxfHeaderMetadata.Utf16(md.Get(core, ShimNameUl)) ?? "",
            EditRateNum = num,
            EditRateDen = den,
            StartTimecode = startTc,
            TimecodeBase = tcBase,
            DropFrame = drop,
            SegmentationDuration = declaredTotal,
            Segments = segments,
            LineUpStart = dpp is null ? null : MxfHeaderMetadata.I64(md.Get(dpp, LineUpStartUl)),
            IdentClockStart = dpp is null ? null : MxfHeaderMetadata.I64(md.Get(dpp, IdentClockStartUl)),
            DeclaredParts = dpp is null ? null : (int?)MxfHeaderMetadata.UInt(md.Get(dpp, TotalPartsUl)),
            DeclaredProgrammeDuration = dpp is null ? null : MxfHeaderMetadata.I64(md.Get(dpp, TotalDurationUl)),
            LoudnessStandard = dpp is null ? null : (int?)MxfHeaderMetadata.UInt(md.Get(dpp, LoudnessUl)),
            AudioTrackLayout = core is null ? null : (int?)MxfHeaderMetadata.UInt(md.Get(core, AudioTrackLayoutUl)),
            PrimaryAudioLanguage = core is null ? "" : MxfHeaderMetadata.Utf16(md.Get(core, PrimaryAudioLanguageUl)) ?? "",
            SecondaryAudioLanguage = dpp is null ? "" : MxfHeaderMetadata.Utf16(md.Get(dpp, SecondaryAudioLanguageUl)) ?? "",
            TertiaryAudioLanguage = dpp is null ? "" : MxfHeaderMetadata.Utf16(md.Get(dpp, TertiaryAudioLanguageUl)) ?? "",
            AudioDescriptionPresent = dpp is null ? null : MxfHeaderMetadata.UInt(md.Get(dpp, AudioDescriptionPresentUl)) is { } ap ? ap != 0 : null,
            AudioDescriptionType = dpp is null ? null : (int?)MxfHeaderMetadata.UInt(md.Get(dpp, AudioDescriptionTypeUl)),
        };
    }

    /// <summary>Timecode string for a frame position (non-drop only).</summary>
    public string Timecode(long position)
    {
        // The timecode base takes priority over the rounded edit rate; with neither, the raw frame
        // number is returned.
        int fps = TimecodeBase > 0 ? TimecodeBase : (int)Math.Round(Fps);
        if (fps <= 0) return position.ToString();
        // The position is counted from the start timecode, so 0 is the first frame of the
        // material.
        long total = StartTimecode + position;
        // With fps 25, StartTimecode 90000 and position 30, total 90030 gives 01:00:01:05; hours
        // wrap modulo 24.
        return $"{(total / (3600L * fps)) % 24:00}:{(total / (60L * fps)) % 60:00}:{(total / fps) % 60:00}:{total % fps:00}";
    }
}
