using System.Text.Json.Serialization;

namespace SelreRa.Core.Agent.Dto;

/// <summary>One timed-text track: its label, language, kind, reel, frame rate, offset, its
/// <see cref="Cues"/> and any warnings raised while reading it.</summary>
public sealed record TimedTextTrackDto
{
    /// <summary>
    /// Nothing here ties CueCount to Cues.Count. Any producer that trims or filters Cues must keep
    /// CueCount consistent itself.
    /// </summary>
    public TimedTextTrackDto(UntrustedText Label, UntrustedText Language, string Kind, int? Reel, double Fps,
        int CueCount, int Offset, IReadOnlyList<CueDto> Cues, IReadOnlyList<UntrustedText> Warnings)
    {
        this.Label = Label;
        this.Language = Language;
        this.Kind = Kind;
        this.Reel = Reel;
        this.Fps = Fps;
        this.CueCount = CueCount;
        this.Offset = Offset;
        this.Cues = Cues;
        this.Warnings = Warnings;
    }

    public UntrustedText Label { get; init; }
    public UntrustedText Language { get; init; }
    /// <summary>
    /// Kind is a plain string while Label and Language are UntrustedText. Only values the tool
    /// itself produces belong here.
    /// </summary>
    public string Kind { get; init; }
    public int? Reel { get; init; }
    public double Fps { get; init; }
    public int CueCount { get; init; }
    public int Offset { get; init; }
    public IReadOnlyList<CueDto> Cues { get; init; }
    public IReadOnlyList<UntrustedText> Warnings { get; init; }

    /// <summary>
    /// The out parameters follow the constructor's order. Positional patterns and tuple
    /// deconstruction depend on that order, so reordering either one silently rebinds callers.
    /// </summary>
    public void Deconstruct(out UntrustedText Label, out UntrustedText Language, out string Kind, out int? Reel,
        out double Fps, out int CueCount, out int Offset, out IReadOnlyList<CueDto> Cues,
        out IReadOnlyList<UntrustedText> Warnings)
    {
        Label = this.Label;
        Language = this.Language;
        Kind = this.Kind;
        Reel = this.Reel;
        Fps = this.Fps;
        CueCount = this.CueCount;
        Offset = this.Offset;
        Cues = this.Cues;
        Warnings = this.Warnings;
    }
}

/// <summary>Every timed-text track in the CPL with its <see cref="TimedTextTrackDto.Cues"/>: subtitles and closed
/// captions in one array, discriminated by <see cref="TimedTextTrackDto.Kind"/>.</summary>
public sealed record SubtitlesDto
{
    /// <summary>
    /// TrackCount is set independently of Tracks and is not checked against Tracks.Count.
    /// </summary>
    public SubtitlesDto(int DtoVersion, int TrackCount, IReadOnlyList<TimedTextTrackDto> Tracks, string Note)
    {
        this.DtoVersion = DtoVersion;
        this.TrackCount = TrackCount;
        this.Tracks = Tracks;
        this.Note = Note;
    }

    public int DtoVersion { get; init; }
    public int TrackCount { get; init; }
    public IReadOnlyList<TimedTextTrackDto> Tracks { get; init; }
    public string Note { get; init; }

    /// <summary>
    /// This keeps the constructor's parameter order. Positional deconstruction depends on it.
    /// </summary>
    public void Deconstruct(out int DtoVersion, out int TrackCount, out IReadOnlyList<TimedTextTrackDto> Tracks,
        out string Note)
    {
        DtoVersion = this.DtoVersion;
        TrackCount = this.TrackCount;
        Tracks = this.Tracks;
        Note = this.Note;
    }
}

/// <summary>The newest DCP Creator log lines.</summary>
public sealed record LogTailDto
{
    /// <summary>
    /// Lines is stored separately from Text. Nothing here checks it against Text.Count, so the two
    /// can differ.
    /// </summary>
    public LogTailDto(int DtoVersion, int Lines, UntrustedText Filter,
        IReadOnlyList<UntrustedText> Text)
    {
        this.DtoVersion = DtoVersion;
        this.Lines = Lines;
        this.Filter = Filter;
        this.Text = Text;
    }

    public int DtoVersion { get; init; }
    public int Lines { get; init; }
    public UntrustedText Filter { get; init; }
    public IReadOnlyList<UntrustedText> Text { get; init; }

    /// <summary>
    /// This keeps the constructor's parameter order. Positional deconstruction depends on it.
    /// </summary>
    public void Deconstruct(out int DtoVersion, out int Lines, out UntrustedText Filter,
        out IReadOnlyList<UntrustedText> Text)
    {
        DtoVersion = this.DtoVersion;
        Lines = this.Lines;
        Filter = this.Filter;
        Text = this.Text;
    }
}

/// <summary>A JPEG snapshot of the window's client area. The image bytes stream separately
/// over the socket; the metadata here says what they are and whether they're a downscale.
/// </summary>
public sealed record WindowCaptureDto(int DtoVersion, int Width, int Height, int SourceWidth,
    int SourceHeight, int Bytes, string Note) : IAgentImage
{
    /// <summary>The image bytes are streamed raw after this message, so they're excluded from
    /// the JSON envelope; <see cref="Bytes"/> is just the size, for the caller's own accounting.</summary>
    [JsonIgnore]
    public byte[] ImageBytes { get; init; } = [];

    /// <summary>
    /// The MIME type is fixed, whatever ImageBytes holds, and is excluded from the JSON. Receivers
    /// can learn the format only from the message type, so a non-JPEG capture would need this
    /// property changed too.
    /// </summary>
    [JsonIgnore]
    public string ImageMime => "image/jpeg";
}

/// <summary>An id/name pair, for discoverable enumerations.</summary>
public sealed record ChoiceDto(string Id, string Name);
