namespace SelreRa.Core.Audio;

/// <summary>
/// Converting player PCM to what an output device accepts, and back. The player
/// hands back normalised `[-1, +1]` floats while the device takes 32-bit
/// signed little-endian integers.
/// </summary>
public static class PcmConvert
{
    /// <summary>
    /// S32 signed little-endian, saturating at full scale.
    /// </summary>
    public static byte[] FloatToS32Le(float[] src, int count)
    {
        if (src is null || count <= 0) return Array.Empty<byte>();
        // A count past the source length is cut to it, so the output is never longer than the
        // input.
        if (count > src.Length) count = src.Length;
        var bytes = new byte[count * 4];
        for (int i = 0; i < count; i++)
        {
            double s = src[i];
            if (s > 1.0) s = 1.0; else if (s < -1.0) s = -1.0;
            // Positive samples scale by 2³¹−1 and negative by 2³¹, so +1.0 gives int.MaxValue and
            // −1.0 gives int.MinValue without overflow; the cast truncates toward zero.
            int v = (int)(s >= 0 ? s * 2147483647.0 : s * 2147483648.0);
            int o = i * 4;
            bytes[o] = (byte)(v & 0xFF);
            bytes[o + 1] = (byte)((v >> 8) & 0xFF);
            bytes[o + 2] = (byte)((v >> 16) & 0xFF);
            bytes[o + 3] = (byte)((v >> 24) & 0xFF);
        }

        return bytes;
    }

    public static float S32LeToFloat(byte[] src, int index)
    {
        // The fourth byte's shift places its top bit in the sign bit, restoring negative values;
        // index must leave four bytes in range.
        int v = src[index] | (src[index + 1] << 8) | (src[index + 2] << 16) | (src[index + 3] << 24);

        // Divide by 2³¹, not int.MaxValue: int.MinValue is exactly −1.0 by the
        // scale FloatToS32Le writes (`s * 2147483648` floors at int.MinValue).
        return v / 2147483648.0f;
    }
}
