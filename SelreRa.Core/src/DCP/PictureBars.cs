namespace SelreRa.Core.DCP;

/// <summary>Letterbox bars of a picture: top and bottom bar heights and the frame size.</summary>
public readonly record struct PictureBars(int Top, int Bottom, int Width, int Height);
