/*
 * Immutable report entry giving a text span's millisecond, frame and timecode bounds, with its
 * scores.
 */
namespace SelreRa.Core.Reports;

/// <summary>
/// Record equality compares all eleven values, Key included.
/// </summary>
public sealed record TextOccurrence(
    long StartMs,
    long EndMs,
    int StartFrame,
    int EndFrame,
    string StartTimecode,
    string EndTimecode,
    string Text,
    double TextScore,
    double BoxScore,
    bool Recognized,
    string Key);
