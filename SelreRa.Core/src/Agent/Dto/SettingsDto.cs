/*
 * Immutable settings snapshot pairing the current loudness standard and playback buffer frame
 * count with their read-only choice lists, plus a ChecksOff list and a note.
 */
using System.Collections.Generic;

namespace SelreRa.Core.Agent.Dto;

public sealed record SettingsDto
    (int DtoVersion,
     string LoudnessStandard,
     string LoudnessName,
     IReadOnlyList<ChoiceDto> LoudnessChoices,
     int PlaybackBufferFrames,
     IReadOnlyList<int> PlaybackBufferChoices,
     IReadOnlyList<string> ChecksOff,
     string Note);
