namespace SelreRa.Core.DCP.Decode;

/// <summary>Decodes JPEG 2000 payloads to XYZ frames.</summary>
public interface IJ2kDecoder : IDisposable
{
    /// <summary>Decodes one codestream. reduceLevel 0 = full resolution; each step halves.</summary>
    XyzFrame Decode(byte[] j2cBytes, int reduceLevel = 0);
}
