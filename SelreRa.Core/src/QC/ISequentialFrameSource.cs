using SelreRa.Core.Imaging;

namespace SelreRa.Core.QC;

/// <summary>
/// A frame source that can also be read forward frame by frame, without a seek per frame.
/// </summary>
public interface ISequentialFrameSource : IFrameSource
{
    /// <summary>The next frame after the last one read, or null at end of stream.</summary>
    Task<RaldenixImage?> GetNextFrameAsync(CancellationToken ct = default);

    /// <summary>Presentation time (ms) of the frame the last read returned.</summary>
    long LastFramePositionMs { get; }

    /// <summary>True once a read has run past the last frame.</summary>
    bool EndOfStream { get; }
}
