using System.Runtime.InteropServices;

namespace SelreRa.Asdcp;

/// <summary>
/// P/Invoke surface for the <c>raldenix_asdcp</c> native ASDCP shim.
///
/// The underlying ASDCP toolkit (libASDCP) is C++, but the shim exposes it as plain C.
/// The actual library resolution is handled by <see cref="AsdcpNativeLoader"/>; this class
/// is the raw <c>raldenix_asdcp_*</c> import list plus integer status codes.
///
/// A failed call returns a non-zero status; details are available through
/// <see cref="LastError"/>.
///
/// Entry points follow the two-call variable-output convention: call once with a
/// <c>null</c> buffer to read the required <c>size</c>, allocate, then call again to fill.
/// </summary>
internal static class RaldenixAsdcpNative
{
    /// <summary>
    /// Must equal the name the resolver compares against, and the base the loader turns into a
    /// platform file name.
    /// </summary>
    internal const string Lib = "raldenix_asdcp";

    /// <summary>Success.</summary>
    internal const int OK = 0;
    /// <summary>The file could not be opened, or did not parse as a recognised MXF/ASDCP track.</summary>
    internal const int E_OPEN = -1;
    /// <summary>The handle is the wrong essence type for the requested operation.</summary>
    internal const int E_FORMAT = -2;
    /// <summary>Frame index / sample range out of range.</summary>
    internal const int E_RANGE = -3;
    /// <summary>A supplied output buffer was non-null but too small for the data.</summary>
    internal const int E_BUFFER = -4;
    /// <summary>Bad arguments (null path, out-of-range index passed as an argument, etc.).</summary>
    internal const int E_ARG = -5;
    /// <summary>An unexpected internal failure -- details via <see cref="LastError"/>.</summary>
    internal const int E_INTERNAL = -6;

    /// <summary>
    /// The ABI version this managed layer was written against.  Matched at runtime by
    /// <c>AsdcpMarshal.VerifyAbi</c> against <c>raldenix_asdcp_abi_version()</c>.
    /// </summary>
    internal const int ExpectedAbiVersion = 3;

    // ---- Library smoke test ----------------------------------------------

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int raldenix_asdcp_abi_version();

    // ---- Error channel ---------------------------------------------------

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr raldenix_asdcp_last_error();

    /// <summary>
    /// The returned pointer is not freed here; a null pointer becomes an empty string so callers
    /// can test Length.
    /// </summary>
    internal static string LastError() =>
        Marshal.PtrToStringUTF8(raldenix_asdcp_last_error()) ?? string.Empty;

    // ---- JPEG 2000 reader ------------------------------------------------

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int raldenix_asdcp_jp2k_open(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string utf8_path, out IntPtr handle);

    /// <summary>
    /// Close functions take no status; a handle must be passed at most once, which the readers
    /// ensure with Interlocked.Exchange.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void raldenix_asdcp_jp2k_close(IntPtr h);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int raldenix_asdcp_jp2k_frame_count(IntPtr h, out int value);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int raldenix_asdcp_jp2k_edit_rate(IntPtr h, out double value);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int raldenix_asdcp_jp2k_is_smpte(IntPtr h, out int value);

    /// <summary>
    /// buf is null on the sizing call; size is read on entry and holds the needed or written length
    /// on return.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int raldenix_asdcp_jp2k_read_frame(
        IntPtr h, int frame_index, [Out] byte[]? buf, ref long size);

    /// <summary>
    /// out_key_id must hold 16 bytes; callers pass a 16-byte array.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int raldenix_asdcp_jp2k_key_id(
        IntPtr h, [Out] byte[]? out_key_id, out int out_is_encrypted);

    /// <summary>
    /// key16 must be exactly 16 bytes.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int raldenix_asdcp_jp2k_set_key(IntPtr h, byte[] key16);

    // ---- PCM (WAVE PCM sound) reader -------------------------------------

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int raldenix_asdcp_pcm_open(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string utf8_path, out IntPtr handle);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void raldenix_asdcp_pcm_close(IntPtr h);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int raldenix_asdcp_pcm_channel_count(IntPtr h, out int value);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int raldenix_asdcp_pcm_sample_rate(IntPtr h, out int value);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int raldenix_asdcp_pcm_bits_per_sample(IntPtr h, out int value);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int raldenix_asdcp_pcm_total_samples(IntPtr h, out long value);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int raldenix_asdcp_pcm_edit_rate(IntPtr h, out double value);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int raldenix_asdcp_pcm_is_smpte(IntPtr h, out int value);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int raldenix_asdcp_pcm_channel_label(
        IntPtr h, int channel_index, [Out] byte[]? buf, ref long size);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int raldenix_asdcp_pcm_read_samples(
        IntPtr h, long start_sample, int count, [Out] byte[]? buf, ref long size);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int raldenix_asdcp_pcm_key_id(
        IntPtr h, [Out] byte[]? out_key_id, out int out_is_encrypted);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int raldenix_asdcp_pcm_set_key(IntPtr h, byte[] key16);

    // ---- Timed Text reader -----------------------------------------------

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int raldenix_asdcp_tt_open(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string utf8_path, out IntPtr handle);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void raldenix_asdcp_tt_close(IntPtr h);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int raldenix_asdcp_tt_xml_payload(IntPtr h, [Out] byte[]? buf, ref long size);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int raldenix_asdcp_tt_is_smpte428(IntPtr h, out int value);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int raldenix_asdcp_tt_edit_rate(IntPtr h, out double value);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int raldenix_asdcp_tt_container_duration(IntPtr h, out long value);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int raldenix_asdcp_tt_resource_count(IntPtr h, out int value);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int raldenix_asdcp_tt_resource_id(
        IntPtr h, int index, [Out] byte[]? out_uuid);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int raldenix_asdcp_tt_resource_data(
        IntPtr h, int index, [Out] byte[]? buf, ref long size);

    /// <summary>
    /// Works on a path before any handle exists, so the key can be chosen for the open call.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int raldenix_asdcp_tt_probe_key(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string utf8_path,
        [Out] byte[]? out_key_id, out int out_is_encrypted);

    /// <summary>
    /// A null key opens without decryption.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int raldenix_asdcp_tt_open_with_key(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string utf8_path, byte[]? key16_or_null, out IntPtr handle);
}
