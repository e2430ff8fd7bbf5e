using SelreRa.Core.Imaging;
using SelreRa.Core.DCP;
using SelreRa.Core.DCP.Decode;

namespace SelreRa.DCP.Host.Avalonia;

/// <summary>
/// A single DCP reel's picture track opened for paused-frame grabs: the
/// reader and the JPEG 2000 decoder behind a serialising gate, so a
/// requested frame can be decoded on demand.
/// </summary>
internal sealed class DcpStillFrame : IDisposable
{
  private readonly Func<string, IMxfFrameReader> _factory;
  private readonly object _gate = new object();
  private readonly IReadOnlyList<string> _paths;

  private OpenJpegDecoder? _decoder;

  // A mount that fails STAYS failed (never re-attempted per pause).
  private bool _failed;
  private IMxfFrameReader? _reader;

  public DcpStillFrame(Func<string, IMxfFrameReader> factory,
      IReadOnlyList<string> paths)
  {
    _factory = factory;
    // The paths are copied so that later changes to the caller's list cannot change what IsFor
    // compares against.
    _paths = paths.ToArray();
  }

  /// <summary>True while this mount was opened for the given reel
  /// paths.</summary>
  public bool IsFor(IReadOnlyList<string> paths) => _paths.SequenceEqual(paths);

  /// <summary>Decode one frame to BGRA at the given reduction level, or
  /// null on any failure (MXF absent, out-of-range index, decode
  /// fault).</summary>
  public RaldenixImage? Decode(long frame, int lowres, bool videoMonitor, out string? why)
  {
    why = null;
    lock (_gate)
    {
      // After one failure every later call returns null with why left null, so only the first
      // failure reports a reason.
      if (_failed) return null;
      try
      {
        // The reader and decoder are opened lazily on the first decode and then reused for every
        // later frame.
        if (_reader is null)
        {
          // The reel's pictures, StitchedMxfFrameReader's order.
          _reader = _paths.Count == 1
              ? _factory(_paths[0])
              : new StitchedMxfFrameReader(_paths.Select(_factory).ToList());
          _decoder = new OpenJpegDecoder();
        }
        // An out-of-range frame returns null but does not set _failed, so the mount stays usable.
        if (frame < 0 || frame >= _reader.FrameCount) return null;
        // Frame indices beyond int range are already rejected by the FrameCount check, assuming
        // FrameCount fits in an int.
        var xyz = _decoder!.Decode(_reader.ReadFrame((int)frame), lowres);
        byte[] pixels = XyzColorConverter.ConvertToBgra32(xyz);
        // A Rec.709 encoding of the same XYZ feeds the video monitor.
        byte[]? video = null;
        if (videoMonitor)
        {
          // The video buffer matches the main BGRA buffer in size, 4 bytes per pixel, e.g.
          // 2048×1080 gives 8,847,360 bytes.
          video = new byte[pixels.Length];
          XyzColorConverter.ConvertToBgra32(xyz, video,
              XyzColorConverter.Encoding.Bt1886);
        }
        // The stride is width × 4 because each BGRA32 pixel takes 4 bytes.
        return new RaldenixImage(xyz.Width, xyz.Height, xyz.Width * 4, pixels)
            .WithVideoMonitor(video)
            .WithSource("the DCP (paused frame)");
      }
      catch (Exception ex)
      {
        _failed = true;
        why = ex.Message;
        return null;
      }
    }
  }

  /// <summary>The same frame as decoded XYZ, serialised on the same
  /// gate. Null on any failure, as Decode.</summary>
  public XyzFrame? DecodeXyz(long frame, int lowres, out string? why)
  {
    why = null;
    lock (_gate)
    {
      if (_failed) return null;
      try
      {
        if (_reader is null)
        {
          _reader = _paths.Count == 1
              ? _factory(_paths[0])
              : new StitchedMxfFrameReader(_paths.Select(_factory).ToList());
          _decoder = new OpenJpegDecoder();
        }
        // Same range rule as Decode: a bad index returns null without marking the mount failed.
        if (frame < 0 || frame >= _reader.FrameCount) return null;
        return _decoder!.Decode(_reader.ReadFrame((int)frame), lowres);
      }
      catch (Exception ex)
      {
        // A failed mount stays failed (a decode that throws once will
        // throw again: no per-pause retry storm).
        _failed = true;
        why = ex.Message;
        return null;
      }
    }
  }

  /// <summary>
  /// Errors from each Dispose call are swallowed separately, so a reader failure still lets the
  /// decoder be disposed.
  /// </summary>
  public void Dispose()
  {
    lock (_gate)
    {
      try
      {
        _reader?.Dispose();
      }
      catch
      {
      }
      try
      {
        _decoder?.Dispose();
      }
      catch
      {
      }
      // After Dispose, the next decode reopens a fresh reader, unless the mount had already
      // failed.
      _reader = null;
      _decoder = null;
    }
  }
}
