using System.Collections.Generic;
using System.IO;
using SkiaSharp;

namespace SelreRa.Core.Decut;

/// <summary>
/// A source clip's verified facts — a pure record, the native terms in
/// which ffprobe states them; the assumption (PAL 720×576, digitised
/// PAL2 at 25) is what the rows carry.
/// </summary>
public sealed record ConformFacts(
    string Path, int Width, int Height, string Codec,
    double BitrateKbps, double Fps, double DurationSeconds, long SizeBytes,
    int AudioChannels = 0, int AudioRate = 0, string Profile = "",
    string Timecode = "", string Reel = "");

/// <summary>
/// Pairs an option with the clip's facts. Fidelity is optional, and tags and cautions are
/// caller-supplied lists.
/// </summary>
public sealed record AppraisedOption(
    ConformOption Option,
    ConformFacts Facts,
    double? Fidelity,
    IReadOnlyList<string> Tags,
    IReadOnlyList<string> Cautions);
