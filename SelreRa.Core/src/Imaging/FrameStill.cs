using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;

namespace SelreRa.Core.Imaging;

/// <summary>What a saved frame was taken from.</summary>
public sealed record FrameStillInfo(
    string Source,
    string Timecode,
    long Frame,
    double Fps,
    string App,
    string? Name = null,
    string? TimeLine = null);

/// <summary>Everything needed to put a frame where it said it would go.</summary>
public sealed record FrameSaveRequest(
    string Viewer,
    bool Full,
    FrameStillFormat Format,
    bool BurnIn,
    string Folder);

/// <summary>Where a frame went, and how it was read back.</summary>
public sealed record FrameSaveOutcome(
    string Path,
    int Width,
    int Height,
    FrameStillFormat Format,
    bool Full,
    bool BurnIn,
    FrameStillInfo Info);

/// <summary>A refusal the operator should read, rather than a bug report.</summary>
public sealed class FrameSaveRefusedException(string message) : Exception(message);
