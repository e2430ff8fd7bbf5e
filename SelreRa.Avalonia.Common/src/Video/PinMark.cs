namespace SelreRa.Avalonia.Common.Video;

/// <summary>
/// One framing‑guide pin position on the image‑unit <c>[0,1]²</c> plane;
/// each consumer resolves it against its own image rect.
/// </summary>
/// <param name="X">Image‑unit x in <c>[0,1]</c>.</param>
/// <param name="Y">Image‑unit y in <c>[0,1]</c>.</param>
/// <param name="Label">Pin initial (e.g. <c>"A"</c>).</param>
/// <param name="Emphasis">Whether the pin is emphasised.</param>
public sealed record PinMark(double X, double Y, string Label, bool Emphasis = false);
