namespace SelreRa.Core.Ocr.Detection;

/// <summary>A region's OCR output: the text read, its scores and the key of the region it came
/// from.</summary>
public readonly record struct TextDetection(
    string Text,
    double TextScore,
    double BoxScore,
    string RegionKey);
