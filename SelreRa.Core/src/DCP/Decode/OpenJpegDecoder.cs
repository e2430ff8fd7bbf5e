using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace SelreRa.Core.DCP.Decode;

/// <summary>
/// JPEG 2000 decoder via the OpenJpegDotNet P/Invoke bindings.
///
/// DCP pictures are JPEG 2000 code-streams (start FF 4F), decoded here through the native OpenJPEG codec.
///
/// OpenJpegDotNet API shape used:
///   OpenJpeg.SetDefaultDecoderParameters(params)
///   OpenJpeg.StreamCreateFileStream(path, bufferSize, isReadStream=true)
///   OpenJpeg.CreateDecompress(CodecFormat.J2K)
///   OpenJpeg.SetupDecoder(codec, params)
///   OpenJpeg.CodecSetThreads(codec, threads)   (only if HasThreadSupport())
///   OpenJpeg.ReadHeader(stream, codec, out Image)
///   OpenJpeg.Decode(codec, stream, image)
///   OpenJpeg.EndDecompress(codec, stream)
///
/// The stream is opened from a file, so the J2C bytes are written to a temp file first.
///
/// DCP XYZ = DCI X,Y,Z 12-bit -> DCI codeword / 4095 -> [0,1] float.
/// </summary>
public sealed class OpenJpegDecoder : IJ2kDecoder, IDisposable
{
    public OpenJpegDecoder() : this(threads: 0) { }

    public OpenJpegDecoder(int threads)
    {
        _threads = threads;
    }

    /// <summary>Opt into <see cref="XyzFrame.Pixels"/> returned points at reused internal
    /// scratch instead of allocating a fresh float[] per decode. Only for sequential
    /// per-frame decode+encode: the returned array must NOT be held
    /// past the next decode call. Default false = each XyzFrame owns its array.</summary>
    public bool ReuseBuffers { get; set; }

    public XyzFrame Decode(byte[] j2cBytes, int reduceLevel = 0)
    {
        // Dispose only sets this flag, so every later Decode is refused here; no native handle is
        // held between calls.
        if (_disposed)
            throw new ObjectDisposedException(nameof(OpenJpegDecoder));

        if (j2cBytes is null || j2cBytes.Length == 0)
            throw new ArgumentException("J2C byte array is null or empty.", nameof(j2cBytes));

        // Reduce level 0 = full resolution; capped at 5.
        reduceLevel = Math.Clamp(reduceLevel, 0, 5);

        string tempPath = Path.Combine(Path.GetTempPath(), "selrera-j2c-" + Guid.NewGuid().ToString("N") + ".j2c");
        try
        {
            File.WriteAllBytes(tempPath, j2cBytes);
            // Each Decode writes a fresh GUID-named temp file, so concurrent decoders never share
            // a path; the finally block removes it even when decoding throws.
            return DecodeFromFile(tempPath, reduceLevel, threads: _threads > 0 ? _threads : DecodeThreads, reuse: ReuseBuffers ? this : null);
        }
        finally
        {
            try { File.Delete(tempPath); } catch { /* best-effort cleanup */ }
        }
    }

    private static XyzFrame DecodeFromFile(string filePath, int reduceLevel, int threads, OpenJpegDecoder? reuse)
    {
        var parameters = new OpenJpegDotNet.DecompressionParameters();
        OpenJpegDotNet.OpenJpeg.SetDefaultDecoderParameters(parameters);
        // Reduce is applied before SetupDecoder so the codec decodes straight to the smaller
        // resolution.
        parameters.CodingParameterReduce = (uint)reduceLevel;

        using var stream = OpenJpegDotNet.OpenJpeg.StreamCreateFileStream(
            filePath, 1048576ul, isReadStream: true);
        if (stream is null)
            throw new InvalidOperationException(
                $"StreamCreateFileStream returned null for '{filePath}'.");

        // J2K codestream (DCP), not JP2 container.
        using var codec = OpenJpegDotNet.OpenJpeg.CreateDecompress(
            OpenJpegDotNet.CodecFormat.J2K);
        if (codec is null)
            throw new InvalidOperationException("OpenJpeg.CreateDecompress returned null.");

        if (!OpenJpegDotNet.OpenJpeg.SetupDecoder(codec, parameters))
            throw new InvalidOperationException("OpenJpeg.SetupDecoder failed.");

        // Thread count is only set above 1 and when the native build reports thread support;
        // otherwise the codec keeps its default.
        if (threads > 1 && OpenJpegDotNet.OpenJpeg.HasThreadSupport())
            OpenJpegDotNet.OpenJpeg.CodecSetThreads(codec, threads);

        if (!OpenJpegDotNet.OpenJpeg.ReadHeader(stream, codec, out var decodedImage) || decodedImage is null)
            throw new InvalidOperationException("OpenJpeg.ReadHeader failed.");

        // The image is disposed only after the Interleave copy below, because the component Data
        // pointers point into its native memory.
        using var image = decodedImage;
        if (!OpenJpegDotNet.OpenJpeg.Decode(codec, stream, image))
            throw new InvalidOperationException("OpenJpeg.Decode failed.");
        if (!OpenJpegDotNet.OpenJpeg.EndDecompress(codec, stream))
            throw new InvalidOperationException("OpenJpeg.EndDecompress failed.");

        var components = image.Components?.ToArray();
        // More than three components are accepted; only the first three are read as X, Y and Z.
        if (components is null || components.Length < 3)
            throw new InvalidOperationException(
                $"Expected 3 components (XYZ), got {components?.Length ?? 0}.");

        var compX = components[0];
        var compY = components[1];
        var compZ = components[2];

        // Interleave walks all three planes with one index, so a smaller Y or Z plane would be
        // read past its end.
        if (compY.Width != compX.Width || compY.Height != compX.Height ||
            compZ.Width != compX.Width || compZ.Height != compX.Height)
            throw new InvalidOperationException(
                $"XYZ component dimensions differ: X {compX.Width}x{compX.Height}, Y {compY.Width}x{compY.Height}, Z {compZ.Width}x{compZ.Height}.");

        int width = (int)compX.Width;
        int height = (int)compX.Height;
        // For example 2048x1080 gives 2,211,840 samples per plane and a 6,635,520-float buffer.
        int total = width * height;

        nint dataX = compX.Data;
        nint dataY = compY.Data;
        nint dataZ = compZ.Data;

        if (dataX == 0 || dataY == 0 || dataZ == 0)
            throw new InvalidOperationException("OpenJPEG component Data pointer is null (decode may have failed).");

        // ImageComponent.Data is a native pointer; the samples are read straight from it
        // into our managed buffer.
        float[] pixels;
        // The scratch array is reallocated only when the frame size changes, so a change of reduce
        // level or resolution gets a fresh buffer.
        if (reuse is not null && (reuse._pixels is null || reuse._pixels.Length != total * 3))
        {
            reuse._pixels = new float[total * 3];
        }

        // With reuse, the returned frame shares this array with the decoder, and the next decode
        // overwrites it in place.
        pixels = reuse?._pixels ?? new float[total * 3];

        Interleave(dataX, dataY, dataZ, pixels, width, height);

        return new XyzFrame(width, height, pixels);
    }

    private static unsafe void Interleave(nint dataX, nint dataY, nint dataZ, float[] pixels, int width, int height)
    {
        // Reads the three native int planes and writes interleaved X,Y,Z floats scaled by 1/4095.
        int* px = (int*)dataX;
        int* py = (int*)dataY;
        int* pz = (int*)dataZ;
        // Rows write disjoint slices of pixels, so parallel rows need no locking.
        Parallel.For(0, height, row =>
        {
            int rowOff = row * width;
            int end = rowOff + width;
            for (int i = rowOff; i < end; i++)
            {
                int c = i * 3;
                // Codeword 4095 maps to 1.0f and 2048 to about 0.5001f; values are not clamped, so
                // any sample above 4095 gives a float above 1.
                pixels[c] = px[i] * (1f / 4095f);
                pixels[c + 1] = py[i] * (1f / 4095f);
                pixels[c + 2] = pz[i] * (1f / 4095f);
            }
        });
    }

    private bool _disposed;
    private readonly int _threads;
    private float[]? _pixels; // reuse scratch, sized width*height*3, only when ReuseBuffers==true

    public void Dispose()
    {
        _disposed = true;
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Leaves two cores free and caps at 8: 16 cores give 8 threads, 2 cores give 1.
    /// </summary>
    private static readonly int DecodeThreads = Math.Clamp(Environment.ProcessorCount - 2, 1, 8);
}
