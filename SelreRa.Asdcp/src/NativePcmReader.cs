/*
 * Opens a WAVE PCM MXF track through the native shim and serves its audio as raw sample bytes.
 * Open registers the library resolver, checks the ABI version, opens a native handle, reads the
 * stream's fixed properties and per-channel labels once, and tries to install a decryption key
 * from KdmKeyStore before handing the handle to a new reader. ReadSamples then fetches byte ranges
 * with AsdcpMarshal's two-call buffer convention. The handle is the only native state, and Dispose
 * or the finalizer closes it once.
 */
using SelreRa.Core.DCP;

namespace SelreRa.Asdcp;

/// <summary>
/// Managed wrapper around the raldenix_asdcp native shim's PCM reader (libASDCP),
/// implementing <see cref="IPcmFrameReader"/>.
/// </summary>
public sealed class NativePcmReader : IPcmFrameReader, IDisposable
{
    /// <summary>
    /// Native handle owned by this reader; IntPtr.Zero marks it as disposed, which ReadSamples
    /// checks and which Dispose and the finalizer set atomically.
    /// </summary>
    private IntPtr _h;
    private readonly int _channelCount;
    private readonly int _sampleRate;
    private readonly int _bitsPerSample;
    private readonly long _totalSamples;
    private readonly double _editRateFps;
    private readonly bool _isSmpte;
    /// <summary>
    /// Holds one label per channel, read at open time; the array is empty when the native channel
    /// count is negative.
    /// </summary>
    private readonly string[] _channelLabels;

    private NativePcmReader(
        IntPtr h, int channelCount, int sampleRate, int bitsPerSample,
        long totalSamples, double editRateFps, bool isSmpte, string[] channelLabels)
    {
        _h = h;
        _channelCount = channelCount;
        _sampleRate = sampleRate;
        _bitsPerSample = bitsPerSample;
        _totalSamples = totalSamples;
        _editRateFps = editRateFps;
        _isSmpte = isSmpte;
        _channelLabels = channelLabels;
    }

    /// <summary>
    /// Opens an ASDCP-readable WAVE PCM MXF track file (a Sound Track or a bare WAVE PCM
    /// MXF).
    /// </summary>
    public static NativePcmReader Open(string mxfPath)
    {
        ArgumentNullException.ThrowIfNull(mxfPath);
        // Registration must come before VerifyAbi, because that is the first call into the native
        // library and loading it goes through the resolver.
        AsdcpNativeLoader.EnsureRegistered();
        AsdcpMarshal.VerifyAbi();

        AsdcpMarshal.Check(RaldenixAsdcpNative.raldenix_asdcp_pcm_open(mxfPath, out var h), "pcm_open");
        // Until the constructor returns, any exception closes the handle before rethrowing, so a
        // failed open leaks no native handle.
        try
        {
            AsdcpMarshal.Check(
                RaldenixAsdcpNative.raldenix_asdcp_pcm_channel_count(h, out var channelCount),
                "pcm_channel_count");
            AsdcpMarshal.Check(
                RaldenixAsdcpNative.raldenix_asdcp_pcm_sample_rate(h, out var sampleRate),
                "pcm_sample_rate");
            AsdcpMarshal.Check(
                RaldenixAsdcpNative.raldenix_asdcp_pcm_bits_per_sample(h, out var bits),
                "pcm_bits_per_sample");
            AsdcpMarshal.Check(
                RaldenixAsdcpNative.raldenix_asdcp_pcm_total_samples(h, out var totalSamples),
                "pcm_total_samples");
            AsdcpMarshal.Check(
                RaldenixAsdcpNative.raldenix_asdcp_pcm_edit_rate(h, out var editRate),
                "pcm_edit_rate");
            AsdcpMarshal.Check(
                RaldenixAsdcpNative.raldenix_asdcp_pcm_is_smpte(h, out var isSmpte),
                "pcm_is_smpte");

            // A negative count from the shim gives an empty label array instead of failing on a
            // negative array size.
            var labels = new string[channelCount < 0 ? 0 : channelCount];
            for (var i = 0; i < labels.Length; i++)
            {
                // Gives the lambda its own copy of the loop index.
                var idx = i;
                labels[i] = AsdcpMarshal.ReadUtf8(
                    (byte[]? buf, ref long size) =>
                        RaldenixAsdcpNative.raldenix_asdcp_pcm_channel_label(h, idx, buf, ref size),
                    "pcm_channel_label");
            }

            // Runs after the metadata reads; a failing pcm_set_key throws into the catch below,
            // which closes the handle.
            TryInstallDecryptionKey(h);

            return new NativePcmReader(
                h, channelCount, sampleRate, bits, totalSamples, editRate,
                isSmpte != 0, labels);
        }
        catch
        {
            RaldenixAsdcpNative.raldenix_asdcp_pcm_close(h);
            throw;
        }
    }

    /// <summary>
    /// Best-effort key installation: the file's embedded ContentKeyID is readable without
    /// local key material, so probe for one and consult <see cref="KdmKeyStore"/>; if a
    /// matching key is loaded, install it so the essence decrypts.  No matching key loaded
    /// is not an error.
    /// </summary>
    private static void TryInstallDecryptionKey(IntPtr h)
    {
        var keyId = new byte[16];
        // A failed key-ID probe, an unencrypted file or no matching stored key all skip
        // installation without error; only a rejected install throws.
        if (RaldenixAsdcpNative.raldenix_asdcp_pcm_key_id(h, keyId, out var isEncrypted) == RaldenixAsdcpNative.OK
            && isEncrypted != 0
            && KdmKeyStore.TryGetByBytes(keyId, out var key) && key is not null)
        {
            AsdcpMarshal.Check(RaldenixAsdcpNative.raldenix_asdcp_pcm_set_key(h, key), "pcm_set_key");
        }
    }

    public int ChannelCount => _channelCount;
    public int SampleRate => _sampleRate;
    public int BitsPerSample => _bitsPerSample;
    public long TotalSamples => _totalSamples;
    public double EditRateFps => _editRateFps;
    public bool IsSMPTE => _isSmpte;
    public string[] ChannelLabels => _channelLabels;

    public byte[] ReadSamples(long startSample, int count)
    {
        if (_h == IntPtr.Zero) throw new ObjectDisposedException(nameof(NativePcmReader));
        // No upper bound is checked here; a range past the end is left to the shim, and Check
        // turns its E_RANGE status into ArgumentOutOfRangeException.
        if (startSample < 0) throw new ArgumentOutOfRangeException(nameof(startSample), "must be >= 0");
        if (count <= 0) throw new ArgumentOutOfRangeException(nameof(count), "must be > 0");

        // The lambda captures this local copy of the handle instead of the field.
        var h = _h;
        // For example, ReadSamples(48000, 1920) calls the shim once with a null buffer to learn
        // the byte size, then again to fill an array of that size.
        return AsdcpMarshal.ReadBytes(
            (byte[]? buf, ref long size) =>
                RaldenixAsdcpNative.raldenix_asdcp_pcm_read_samples(h, startSample, count, buf, ref size),
            "pcm_read_samples");
    }

    public void Dispose()
    {
        // Exchange leaves only one caller holding the non-zero handle, so calling Dispose twice,
        // or Dispose racing the finalizer, still closes it just once.
        var h = Interlocked.Exchange(ref _h, IntPtr.Zero);
        if (h != IntPtr.Zero) RaldenixAsdcpNative.raldenix_asdcp_pcm_close(h);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Backstop for readers that are never disposed; it does the same swap-and-close as Dispose.
    /// </summary>
    ~NativePcmReader()
    {
        var h = Interlocked.Exchange(ref _h, IntPtr.Zero);
        if (h != IntPtr.Zero) RaldenixAsdcpNative.raldenix_asdcp_pcm_close(h);
    }
}
