using System;

namespace SelreRa.Core.QC;

/// One spoken stretch of the programme, on a media timeline. A caption, a line of dialogue,
/// an extracted title: anything with an on-air from and to and the words that covered it.
public sealed record SpeechSegment(TimeSpan Start, TimeSpan End, string Text);
