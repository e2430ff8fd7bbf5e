using System.Text;

namespace SelreRa.Asdcp;

/// <summary>
/// Small helpers shared by the ASDCP wrappers -- status-to-exception translation, the
/// ABI active-probe, and the C# <—> C two-call output buffer convention.
/// </summary>
internal static class AsdcpMarshal
{
    /// <summary>
    /// Verifies the linked native shim's <c>raldenix_asdcp_abi_version()</c> matches the
    /// constant this managed layer was written against.
    /// </summary>
    internal static void VerifyAbi()
    {
        // Runs on every Open, so a shim built against a different ABI fails before any handle is
        // created rather than misreading struct or status layouts.
        var v = RaldenixAsdcpNative.raldenix_asdcp_abi_version();
        if (v != RaldenixAsdcpNative.ExpectedAbiVersion)
            throw new InvalidOperationException(
                $"raldenix_asdcp ABI mismatch: native reports {v}, managed expects " +
                $"{RaldenixAsdcpNative.ExpectedAbiVersion}. The native shim and the managed P/Invoke " +
                "layer are out of sync -- rebuild both from the same source.");
    }

    /// <summary>
    /// Translates a native status code into the matching .NET exception.
    /// </summary>
    internal static void Check(int rc, string op)
    {
        // LastError is read only on failure, so a stale message from an earlier call never reaches
        // a successful caller.
        if (rc == RaldenixAsdcpNative.OK) return;
        var detail = RaldenixAsdcpNative.LastError();
        switch (rc)
        {
            // E_ARG and E_RANGE map to argument exceptions; E_OPEN, E_FORMAT, E_BUFFER, E_INTERNAL
            // and any unknown code all become IOException.
            case RaldenixAsdcpNative.E_ARG:
                throw new ArgumentException(detail.Length > 0 ? detail : "invalid argument",
                    op);
            case RaldenixAsdcpNative.E_RANGE:
                throw new ArgumentOutOfRangeException(op,
                    detail.Length > 0 ? detail : "frame index / sample range out of range");
            default:
                throw new IOException($"raldenix_asdcp {op} failed (status {rc})" +
                    (detail.Length > 0 ? ": " + detail : string.Empty));
        }
    }

    internal delegate int TwoCall(byte[]? buf, ref long size);

    /// <summary>
    /// Reads a two-call variable-size byte output: the first call reports the required size
    /// with a null/zero buffer; the second fills a buffer of exactly that capacity.
    /// </summary>
    internal static byte[] ReadBytes(TwoCall call, string op)
    {
        long size = 0;
        // First call with a null buffer only reports the needed size; a size of zero or less
        // yields an empty array without a second call.
        Check(call(null, ref size), op);
        if (size <= 0) return Array.Empty<byte>();
        // The cast assumes the reported size fits in an int; a size above int.MaxValue would wrap.
        var buf = new byte[(int)size];
        Check(call(buf, ref size), op);
        // The second call may report fewer bytes than the first, e.g. 1000 allocated and 996
        // written gives a 996-byte copy.
        return size == buf.Length ? buf : buf.AsSpan(0, (int)size).ToArray();
    }

    /// <summary>
    /// Reads a NUL-terminated UTF-8 string output through the same two-call convention,
    /// trimming the trailing NUL the shim writes.
    /// </summary>
    internal static string ReadUtf8(TwoCall call, string op)
    {
        long size = 0;
        Check(call(null, ref size), op);
        if (size <= 0) return string.Empty;
        var buf = new byte[(int)size];
        Check(call(buf, ref size), op);
        int len = (int)size;
        // Only one trailing NUL is dropped, e.g. a reported size of 6 for "hello\0" decodes 5
        // bytes.
        if (len > 0 && buf[len - 1] == 0) len--;
        return Encoding.UTF8.GetString(buf, 0, len);
    }
}
