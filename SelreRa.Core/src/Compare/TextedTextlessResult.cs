using System.Collections.Generic;

namespace SelreRa.Core.Compare;

/// <summary>Output of a frame-level texted/textless comparison.</summary>
public sealed record TextedTextlessResult(
    string TextedPath,
    string TextlessPath,
    int TextedFrames,
    int TextlessFrames,
    int PairedFrames,
    int TextedOnlyFrames,
    int TextlessOnlyFrames,
    int FramesWithText,
    int FramesWithOtherDifference,
    IReadOnlyList<Reports.QcEvent> Findings,
    string Summary);
