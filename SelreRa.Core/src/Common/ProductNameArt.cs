namespace SelreRa.Core.Common;

/// <summary>
/// Drawn wordmarks for product names, as SVG path data recorded at a cap height of 100 units with
/// the width of the art. A name with no art here is drawn as text.
/// </summary>
public static class ProductNameArt
{
    private static readonly Dictionary<string, (string SvgData, double Width)> Art = new(StringComparer.Ordinal);

    public static bool TryGet(string productName, out string svgData, out double xHeight)
    {
        if (Art.TryGetValue(productName ?? "", out var art))
        {
            svgData = art.SvgData;
            xHeight = art.Width;
            return true;
        }
        svgData = "";
        xHeight = 0;
        return false;
    }
}
