using PictureBox = SelreRa.Core.Decut.PictureBox;

namespace SelreRa.Core.Decut;

/// <summary>
/// One clip on the conform timeline: a contiguous run of frames with its facts,
/// its shot number, its framing and an optional picture box.
///
/// RecordStart / RecordEnd are the run's span on the timeline frame grid;
/// SourceIn / SourceOut are its span on the source file's frame grid. Box is
/// null when there is no picture box for the run. SpeedPercent is the playback
/// speed of the clip, 100 for normal speed.
/// </summary>
public sealed record ConformTimelineClip(int RecordStart, int RecordEnd, string SourcePath, int SourceIn,
    int SourceOut, ConformFacts Facts, int ShotNumber, ConformFraming Framing = ConformFraming.Full,
    PictureBox? Box = null, double SpeedPercent = 100.0);
