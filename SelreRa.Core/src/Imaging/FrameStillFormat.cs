namespace SelreRa.Core.Imaging;

/// <summary>Still format for a single-frame export.</summary>
public enum FrameStillFormat { Png, Jpeg, Tiff, Dpx }
