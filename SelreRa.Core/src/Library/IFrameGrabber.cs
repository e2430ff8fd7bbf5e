namespace SelreRa.Core.Library;

/// <summary>Grabs one small frame from a media file at a given time.</summary>
public interface IFrameGrabber
{
    /// <summary>
    /// Returns a 9x8 frame in the requested pixel format.
    /// </summary>
    Task<byte[]> Grab9x8Async(string path, double seconds, string pixFmt, CancellationToken ct);
}
