using SelreRa.Core.DCP;

namespace SelreRa.Asdcp;

/// <summary>
/// Managed wrapper around the raldenix_asdcp native shim's JPEG2000 reader (libASDCP),
/// implementing <see cref="IMxfFrameReader"/>.  <see cref="ReadFrame"/> returns the raw
/// essence payload bytes unchanged.
/// </summary>
public sealed class NativeJp2kReader : IMxfFrameReader, IDisposable
{
    private IntPtr _h;
    private readonly int _frameCount;
    private readonly double _editRateFps;
    private readonly bool _isSmpte;

    private NativeJp2kReader(IntPtr h, int frameCount, double editRateFps, bool isSmpte)
    {
        _h = h;
        _frameCount = frameCount;
        _editRateFps = editRateFps;
        _isSmpte = isSmpte;
    }

    /// <summary>
    /// Opens an ASDCP-readable JPEG2000 MXF track file (a Picture Track or a bare
    /// JPEG2000 MXF).
    /// </summary>
    public static NativeJp2kReader Open(string mxfPath)
    {
        ArgumentNullException.ThrowIfNull(mxfPath);
        AsdcpNativeLoader.EnsureRegistered();
        // Load and ABI check both happen before the first open call, since that call is what
        // triggers resolution.
        AsdcpMarshal.VerifyAbi();

        AsdcpMarshal.Check(
            RaldenixAsdcpNative.raldenix_asdcp_jp2k_open(mxfPath, out var h), "jp2k_open");
        // Any failure after a successful open closes the handle here, so a half-built reader never
        // leaks it.
        try
        {
            AsdcpMarshal.Check(
                RaldenixAsdcpNative.raldenix_asdcp_jp2k_frame_count(h, out var frameCount),
                "jp2k_frame_count");
            AsdcpMarshal.Check(
                RaldenixAsdcpNative.raldenix_asdcp_jp2k_edit_rate(h, out var editRate),
                "jp2k_edit_rate");
            AsdcpMarshal.Check(
                RaldenixAsdcpNative.raldenix_asdcp_jp2k_is_smpte(h, out var isSmpte),
                "jp2k_is_smpte");

            // Runs after the metadata reads and before construction; a set_key failure throws and
            // closes the handle.
            TryInstallDecryptionKey(h);

            return new NativeJp2kReader(h, frameCount, editRate, isSmpte != 0);
        }
        catch
        {
            RaldenixAsdcpNative.raldenix_asdcp_jp2k_close(h);
            throw;
        }
    }

    /// <summary>
    /// Best-effort companion to <c>NativePcmReader</c>'s same-named helper -- probes the
    /// file's embedded ContentKeyID (works without local key material) and installs the
    /// matching KDM-derived key if the host application has loaded one.
    /// </summary>
    private static void TryInstallDecryptionKey(IntPtr h)
    {
        var keyId = new byte[16];
        // The probe's status is ignored if not OK, so a file whose key id cannot be read opens as
        // if unencrypted.
        if (RaldenixAsdcpNative.raldenix_asdcp_jp2k_key_id(h, keyId, out var isEncrypted) == RaldenixAsdcpNative.OK
            && isEncrypted != 0
            && KdmKeyStore.TryGetByBytes(keyId, out var key) && key is not null)
        {
            AsdcpMarshal.Check(RaldenixAsdcpNative.raldenix_asdcp_jp2k_set_key(h, key), "jp2k_set_key");
        }
    }

    public int FrameCount => _frameCount;
    public double EditRateFps => _editRateFps;
    public bool IsSMPTE => _isSmpte;

    public byte[] ReadFrame(int frameIndex)
    {
        if (_h == IntPtr.Zero) throw new ObjectDisposedException(nameof(NativeJp2kReader));
        // Checked here so the native call only ever sees an index in [0, FrameCount).
        if (frameIndex < 0 || frameIndex >= _frameCount)
            throw new ArgumentOutOfRangeException(
                nameof(frameIndex),
                $"Frame index {frameIndex} is out of range [0, {_frameCount}).");

        // Copies the handle into a local so the lambda does not re-read _h after a concurrent
        // Dispose clears it.
        var h = _h;
        return AsdcpMarshal.ReadBytes(
            (byte[]? buf, ref long size) =>
                RaldenixAsdcpNative.raldenix_asdcp_jp2k_read_frame(h, frameIndex, buf, ref size),
            "jp2k_read_frame");
    }

    public void Dispose()
    {
        // Exchange guarantees the handle is closed at most once across Dispose and the finalizer.
        var h = Interlocked.Exchange(ref _h, IntPtr.Zero);
        if (h != IntPtr.Zero) RaldenixAsdcpNative.raldenix_asdcp_jp2k_close(h);
        GC.SuppressFinalize(this);
    }

    ~NativeJp2kReader()
    {
        var h = Interlocked.Exchange(ref _h, IntPtr.Zero);
        if (h != IntPtr.Zero) RaldenixAsdcpNative.raldenix_asdcp_jp2k_close(h);
    }
}
