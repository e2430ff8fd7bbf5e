using SelreRa.Core.Playback;

namespace SelreRa.Core.Agent.Dto;

/// <summary>One-shot player snapshot.</summary>
public sealed record ViewerStateDto(
    int DtoVersion,
    UntrustedText? OpenPackage,
    int CplIndex,
    string Engine,
    bool Playing,
    long Frame,
    long TotalFrames,
    double Fps,
    string Timecode,
    int Speed,
    bool Reverse,
    UntrustedText? PreviewNote,
    UntrustedText? Blocked);
