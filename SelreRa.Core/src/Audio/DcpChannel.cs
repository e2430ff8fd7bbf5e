namespace SelreRa.Core.Audio;

/// What a DCP audio channel carries — the thing that decides whether playing it to the theatre is
/// part of the show or a malfunction.
public enum ChannelKind
{
    /// <summary>
    /// Programme channels form part of the show; SafeToMonitor is true for them.
    /// </summary>
    Programme,
    /// <summary>
    /// Accessibility feeds such as HI and VI-N. SafeToMonitor is false for them, so they are not
    /// treated as programme.
    /// </summary>
    Accessibility,
    /// <summary>
    /// The LFE channel is the only kind besides Programme for which SafeToMonitor is true.
    /// </summary>
    Lfe,
    Atmos,
    /// <summary>
    /// Non-audio payloads such as sync or motion data. These channels must never be monitored as
    /// sound.
    /// </summary>
    Data,
    /// <summary>
    /// The slot is defined but carries nothing, for example ISDCF channel 16.
    /// </summary>
    Unused,
    /// The MXF does not identify it. Not assumed to be programme; not assumed to be safe to skip.
    Unknown,
    Music,
    Effects,
    International,
    Subtitle,
    LeftSurround,
    RightSurround,
    Program = Programme,
}

/// How trustworthy a channel's label is.
public enum ChannelProvenance
{
    /// Explicitly named in the MXF.
    Labelled,
    /// Not given by the asset, but the convention fixes it unambiguously (L and R, for any count).
    ConventionUnambiguous,
    /// The slot is used but the slot itself is not fixed by the convention (channels 7 and 8 of an
    /// eight-channel file are HI/VI-N, Lrs/Rrs <i>or</i> Lc/Rc). Flagged, never guessed.
    Ambiguous,
    /// The MXF names something that is not in the label table. The name is real; the meaning of the
    /// channel is not known.
    Unrecognised,
    /// Neither a label nor the convention fixes the slot.
    Unknown,
    Mxf = Labelled,
    Identified = Labelled,
    Convention = ConventionUnambiguous,
}

/// One labelled audio channel of a DCP soundtrack, as embedded in its MXF.
public sealed record DcpChannel(
    int Index,              // 1-based MXF channel number — the index users, logs, and the labeller share.
    string Label,           // Best available name; equals the soundfield convention where one fixes it.
    ChannelKind Kind,
    ChannelProvenance Provenance,
    string RawLabel = "",   // What the MXF literally said, empty if it said nothing.
    IReadOnlyList<string>? Candidates = null)   // The alternatives, for Ambiguous slots.
{
    /// True for programme channels and for LFE. Never for Unknown: an unrecognised channel has to be
    /// shown to the operator, not hidden.
    public bool SafeToMonitor => Kind is ChannelKind.Programme or ChannelKind.Lfe;

    /// True when the position is not fixed by the asset or by an unambiguous convention.
    public bool IsUncertain => Provenance is ChannelProvenance.Ambiguous
        or ChannelProvenance.Unrecognised or ChannelProvenance.Unknown;
}
