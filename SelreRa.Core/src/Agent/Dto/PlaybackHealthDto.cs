using System.Collections.Generic;
using SelreRa.Core.Playback;

namespace SelreRa.Core.Agent.Dto;

/// <summary>One-shot playback health. Diagnostics, not proof.</summary>
public sealed record PlaybackHealthDto(
    int DtoVersion,
    string Engine,
    bool Playing,
    double WindowSeconds,
    double? ShownFps,
    double TargetFps,
    int Late,
    double? LongestGapMs,
    int? BufferMin,
    int? BufferDepth,
    int Dry,
    double? ReadAvgMs,
    double? ReadMaxMs,
    double? DecodeCapacityFps,
    string Kind,
    string Headline,
    IReadOnlyList<string> Causes,
    IReadOnlyList<string> Advice,
    bool TestPlayback = false);
