namespace SelreRa.Core.Agent.Dto;

/// <summary>
/// Stamped on every review payload; bump it when the wire shape changes so readers can tell the
/// forms apart.
/// </summary>
public static class DtoVersion { public const int Current = 2; }

/// <summary>An agent payload that carries an image.</summary>
public interface IAgentImage
{
    /// <summary>
    /// Raw encoded image bytes; ImageMime names their format.
    /// </summary>
    byte[] ImageBytes { get; }

    string ImageMime { get; }
}
