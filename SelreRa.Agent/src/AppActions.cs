/*
 * Immutable records that carry application state: loudness and buffer settings with their allowed
 * choices, export progress, VF status with OV folders, and cues with in and out times and text
 * lines.
 */
using System.Collections.Generic;
using SelreRa.Core.DCP;

namespace SelreRa.Agent;

public sealed record AppSettingsState(
    string LoudnessId, string LoudnessName,
    IReadOnlyList<(string Id, string Name)> LoudnessChoices,
    int BufferFrames, IReadOnlyList<int> BufferChoices,
    IReadOnlyList<string> ChecksOff);

/// <summary>
/// When a caller omits Container, it defaults to "mov".
/// </summary>
public sealed record AppExportState(
    bool Running, int Percent, string Status, string Output, string Container = "mov");

public sealed record AppVfState(
    bool IsVf, string Chip, string Message, bool NeedsConfirm, bool Missing,
    IReadOnlyList<string> OvFolders);

public sealed record AppCue(
    int Number, string TimeIn, string TimeOut, IReadOnlyList<string> Lines, bool Image);
