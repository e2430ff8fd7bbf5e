/*
 * Immutable record for one cue: its number, in and out times as strings, untrusted text lines and
 * an image flag.
 */
using System.Collections.Generic;

namespace SelreRa.Core.Agent.Dto;

public sealed record CueDto(
    int Number,
    string TimeIn,
    string TimeOut,
    IReadOnlyList<UntrustedText> Lines,
    bool Image);
