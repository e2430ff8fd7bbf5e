using SelreRa.Core.DCP;

namespace SelreRa.Asdcp;

/// <summary>
/// Managed wrapper around the raldenix_asdcp native shim's Timed Text reader (libASDCP).
/// Unlike PCM there is no per-sample random access in the timed-text MXF wrapper -- XML
/// payload + AncillaryResource blobs are retrieved in bulk, so this exposes them as a whole
/// plus a resource enumerator.
/// </summary>
public sealed class NativeSubtitleReader : IDisposable
{
    private IntPtr _h;
    private readonly string _xmlPayload;
    private readonly bool _isSmpte428;
    private readonly double _editRateFps;
    private readonly long _containerDuration;
    private readonly int _resourceCount;

    /// <summary>
    /// True when the MXF's essence is encrypted, whether or not a key was available.
    /// </summary>
    public bool IsEncrypted { get; private init; }

    /// <summary>
    /// True only when encrypted <em>and</em> a matching key was found in
    /// <see cref="KdmKeyStore"/> at open time.
    /// </summary>
    public bool Decrypted { get; private init; }

    private NativeSubtitleReader(
        IntPtr h, string xmlPayload, bool isSmpte428, double editRateFps,
        long containerDuration, int resourceCount)
    {
        _h = h;
        _xmlPayload = xmlPayload;
        _isSmpte428 = isSmpte428;
        _editRateFps = editRateFps;
        _containerDuration = containerDuration;
        _resourceCount = resourceCount;
    }

    /// <summary>Opens an ASDCP-readable Timed Text MXF track file.</summary>
    public static NativeSubtitleReader Open(string mxfPath)
    {
        ArgumentNullException.ThrowIfNull(mxfPath);
        AsdcpNativeLoader.EnsureRegistered();
        AsdcpMarshal.VerifyAbi();

        // Probe first for the embedded ContentKeyID; when a matching KdmKeyStore entry
        // exists, the key is handed to the open call so the essence decrypts.  Otherwise
        // the file is opened without a key.
        byte[]? key = null;
        // Unlike the other readers, the key must be known before open, because it is passed into
        // the open call itself.
        bool isEncrypted = false;
        var keyId = new byte[16];
        // A failed probe leaves IsEncrypted false, so an encrypted file whose probe fails opens
        // keyless and reports not encrypted.
        if (RaldenixAsdcpNative.raldenix_asdcp_tt_probe_key(mxfPath, keyId, out var probeIsEncrypted)
                == RaldenixAsdcpNative.OK && probeIsEncrypted != 0)
        {
            isEncrypted = true;
            if (KdmKeyStore.TryGetByBytes(keyId, out var k) && k is not null)
                key = k;
        }

        // The handle is assigned inside the try; if open throws, the finally still clears the key
        // before the exception leaves.
        IntPtr h;
        try
        {
            AsdcpMarshal.Check(
                RaldenixAsdcpNative.raldenix_asdcp_tt_open_with_key(mxfPath, key, out h), "tt_open");
        }
        finally
        {
            // Zero out the managed copy of the essence key once it has been handed off.
            if (key is not null) Array.Clear(key);
        }
        // From here on any failure closes the handle, matching the other readers' Open.
        try
        {
            var xml = AsdcpMarshal.ReadUtf8(
                (byte[]? buf, ref long size) => RaldenixAsdcpNative.raldenix_asdcp_tt_xml_payload(h, buf, ref size),
                "tt_xml_payload");
            AsdcpMarshal.Check(RaldenixAsdcpNative.raldenix_asdcp_tt_is_smpte428(h, out var isSmpte428),
                "tt_is_smpte428");
            AsdcpMarshal.Check(RaldenixAsdcpNative.raldenix_asdcp_tt_edit_rate(h, out var editRate),
                "tt_edit_rate");
            AsdcpMarshal.Check(RaldenixAsdcpNative.raldenix_asdcp_tt_container_duration(h, out var duration),
                "tt_container_duration");
            AsdcpMarshal.Check(RaldenixAsdcpNative.raldenix_asdcp_tt_resource_count(h, out var nres),
                "tt_resource_count");
            // Decrypted is derived from key being non-null, which still holds after Array.Clear
            // zeroed its contents.
            return new NativeSubtitleReader(h, xml, isSmpte428 != 0, editRate, duration, nres)
            {
                IsEncrypted = isEncrypted,
                Decrypted = isEncrypted && key is not null
            };
        }
        catch
        {
            RaldenixAsdcpNative.raldenix_asdcp_tt_close(h);
            throw;
        }
    }

    /// <summary>
    /// The timed-text XML document payload.
    /// </summary>
    public string XmlPayload => _xmlPayload;
    public bool IsSmpte428 => _isSmpte428;
    public double EditRateFps => _editRateFps;
    public long ContainerDuration => _containerDuration;
    public int ResourceCount => _resourceCount;

    /// <summary>Returns the UUID (canonical 8-4-4-4-12 form) of the AncillaryResource blob at
    /// <paramref name="index"/>.</summary>
    public string ResourceId(int index)
    {
        var raw = new byte[16];
        // No disposed check here; a cleared handle is passed to the native call as zero.
        AsdcpMarshal.Check(RaldenixAsdcpNative.raldenix_asdcp_tt_resource_id(_h, index, raw),
            "tt_resource_id");
        // Lowercase hex in 8-4-4-4-12 groups, e.g. 32 hex characters split at 8, 12, 16 and 20.
        var hex = Convert.ToHexString(raw).ToLowerInvariant();
        return $"{hex[..8]}-{hex[8..12]}-{hex[12..16]}-{hex[16..20]}-{hex[20..]}";
    }

    /// <summary>Returns the raw contents of the AncillaryResource blob at
    /// <paramref name="index"/>.</summary>
    public byte[] ResourceData(int index) =>
        AsdcpMarshal.ReadBytes(
            (byte[]? buf, ref long size) =>
                RaldenixAsdcpNative.raldenix_asdcp_tt_resource_data(_h, index, buf, ref size),
            "tt_resource_data");

    public void Dispose()
    {
        var h = Interlocked.Exchange(ref _h, IntPtr.Zero);
        if (h != IntPtr.Zero) RaldenixAsdcpNative.raldenix_asdcp_tt_close(h);
        GC.SuppressFinalize(this);
    }

    ~NativeSubtitleReader()
    {
        var h = Interlocked.Exchange(ref _h, IntPtr.Zero);
        if (h != IntPtr.Zero) RaldenixAsdcpNative.raldenix_asdcp_tt_close(h);
    }
}
