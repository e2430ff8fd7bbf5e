// Stands in for the OpenJpegDotNet package (not served by any registry): only the members SelreRa.Core
// calls, handed on to Debian's libopenjp2 (package libopenjp2-7, libopenjp2.so.7) through P/Invoke.
using System.Runtime.InteropServices;

namespace OpenJpegDotNet;

public enum CodecFormat
{
    /// <summary>
    /// Only J2K is declared; libopenjp2 also defines JP2 and other codec formats, which this stub
    /// cannot pass.
    /// </summary>
    J2K = 0,
}

/// <summary>A native opj_dparameters_t.</summary>
public sealed class DecompressionParameters
{
    private const int NativeSize = 8252;
    internal IntPtr Ptr { get; }

    public DecompressionParameters()
    {
        Ptr = Marshal.AllocHGlobal(NativeSize);
        unsafe { new Span<byte>((void*)Ptr, NativeSize).Clear(); }
    }

    /// <summary>opj_dparameters_t.cp_reduce: the number of highest resolution levels to discard.</summary>
    public uint CodingParameterReduce
    {
        get => (uint)Marshal.ReadInt32(Ptr, 0);
        set => Marshal.WriteInt32(Ptr, 0, (int)value);
    }

    ~DecompressionParameters() => Marshal.FreeHGlobal(Ptr);
}

/// <summary>A native opj_stream_t.</summary>
public sealed class Stream : IDisposable
{
    internal IntPtr Ptr { get; private set; }
    internal Stream(IntPtr ptr) => Ptr = ptr;

    public void Dispose()
    {
        if (Ptr != IntPtr.Zero) Native.opj_stream_destroy(Ptr);
        Ptr = IntPtr.Zero;
        GC.SuppressFinalize(this);
    }

    ~Stream() => Dispose();
}

/// <summary>A native opj_codec_t.</summary>
public sealed class Codec : IDisposable
{
    internal IntPtr Ptr { get; private set; }
    internal Codec(IntPtr ptr) => Ptr = ptr;

    public void Dispose()
    {
        if (Ptr != IntPtr.Zero) Native.opj_destroy_codec(Ptr);
        Ptr = IntPtr.Zero;
        GC.SuppressFinalize(this);
    }

    ~Codec() => Dispose();
}

/// <summary>One opj_image_comp_t of a decoded image; <see cref="Data"/> points into the image's native memory.</summary>
public sealed class ImageComponent
{
    internal ImageComponent(IntPtr p)
    {
        Width = (uint)Marshal.ReadInt32(p, 8);
        Height = (uint)Marshal.ReadInt32(p, 12);
        Data = Marshal.ReadIntPtr(p, 48);
    }

    public uint Width { get; }
    public uint Height { get; }
    public nint Data { get; }
}

/// <summary>A native opj_image_t.</summary>
public sealed class Image : IDisposable
{
    internal IntPtr Ptr { get; private set; }
    internal Image(IntPtr ptr) => Ptr = ptr;

    /// <summary>Read afresh on each call, as decoding updates the component sizes and data.</summary>
    public ImageComponent[] Components
    {
        get
        {
            if (Ptr == IntPtr.Zero) throw new ObjectDisposedException(nameof(Image));
            int n = Marshal.ReadInt32(Ptr, 16);
            IntPtr comps = Marshal.ReadIntPtr(Ptr, 24);
            var result = new ImageComponent[comps == IntPtr.Zero ? 0 : n];
            for (int i = 0; i < result.Length; i++) result[i] = new ImageComponent(comps + i * 64);
            return result;
        }
    }

    public void Dispose()
    {
        if (Ptr != IntPtr.Zero) Native.opj_image_destroy(Ptr);
        Ptr = IntPtr.Zero;
        GC.SuppressFinalize(this);
    }

    ~Image() => Dispose();
}

public static class OpenJpeg
{
    public static void SetDefaultDecoderParameters(DecompressionParameters parameters)
    {
        Native.opj_set_default_decoder_parameters(parameters.Ptr);
        GC.KeepAlive(parameters);
    }

    public static Stream? StreamCreateFileStream(string path, ulong bufferSize, bool isReadStream)
    {
        IntPtr p = Native.opj_stream_create_file_stream(path, (nuint)bufferSize, isReadStream ? 1 : 0);
        return p == IntPtr.Zero ? null : new Stream(p);
    }

    public static Codec? CreateDecompress(CodecFormat format)
    {
        IntPtr p = Native.opj_create_decompress((int)format);
        return p == IntPtr.Zero ? null : new Codec(p);
    }

    public static bool SetupDecoder(Codec codec, DecompressionParameters parameters)
    {
        bool ok = Native.opj_setup_decoder(codec.Ptr, parameters.Ptr) != 0;
        GC.KeepAlive(parameters);
        return ok;
    }

    public static bool HasThreadSupport() => Native.opj_has_thread_support() != 0;

    public static bool CodecSetThreads(Codec codec, int threads) =>
        Native.opj_codec_set_threads(codec.Ptr, threads) != 0;

    public static bool ReadHeader(Stream stream, Codec codec, out Image? image)
    {
        int ok = Native.opj_read_header(stream.Ptr, codec.Ptr, out IntPtr p);
        image = p == IntPtr.Zero ? null : new Image(p);
        return ok != 0;
    }

    public static bool Decode(Codec codec, Stream stream, Image image) =>
        Native.opj_decode(codec.Ptr, stream.Ptr, image.Ptr) != 0;

    public static bool EndDecompress(Codec codec, Stream stream) =>
        Native.opj_end_decompress(codec.Ptr, stream.Ptr) != 0;
}

internal static class Native
{
    private const string Lib = "libopenjp2.so.7";

    [DllImport(Lib)] internal static extern void opj_set_default_decoder_parameters(IntPtr parameters);
    [DllImport(Lib)] internal static extern IntPtr opj_stream_create_file_stream(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string fname, nuint bufferSize, int isReadStream);
    [DllImport(Lib)] internal static extern void opj_stream_destroy(IntPtr stream);
    [DllImport(Lib)] internal static extern IntPtr opj_create_decompress(int format);
    [DllImport(Lib)] internal static extern void opj_destroy_codec(IntPtr codec);
    [DllImport(Lib)] internal static extern int opj_setup_decoder(IntPtr codec, IntPtr parameters);
    [DllImport(Lib)] internal static extern int opj_has_thread_support();
    [DllImport(Lib)] internal static extern int opj_codec_set_threads(IntPtr codec, int numThreads);
    [DllImport(Lib)] internal static extern int opj_read_header(IntPtr stream, IntPtr codec, out IntPtr image);
    [DllImport(Lib)] internal static extern int opj_decode(IntPtr codec, IntPtr stream, IntPtr image);
    [DllImport(Lib)] internal static extern int opj_end_decompress(IntPtr codec, IntPtr stream);
    [DllImport(Lib)] internal static extern void opj_image_destroy(IntPtr image);
}
