/*
 * Builds a training-run name from a training config and output settings. Each setting becomes a
 * short token, and the non-empty tokens are joined with underscores.
 */
namespace SelreRa.Core.Prep;

public static class PrepPresetNames
{
    /// <summary>
    /// Auto-generated training-run name: architecture abbreviation + imgsz +
    /// epochs + batch + learning rate + patience + device + output size,
    /// underscore separated — e.g. "v8n_640_e50_bAuto_lr1e-3_p20_gpu0_448x448".
    /// </summary>
    public static string Suggest(PrepTrainingConfig cfg, PrepOutputSettings output)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // A non-blank ModelArchitecture is used verbatim. Otherwise ModelSize loses a leading
        // "yolo" and a trailing "-cls", ignoring case, so "yolov8s-cls" becomes "v8s"; a null size
        // gives an empty token that is dropped.
        string archAbbrev = !string.IsNullOrWhiteSpace(cfg.ModelArchitecture)
            ? cfg.ModelArchitecture
            : System.Text.RegularExpressions.Regex.Replace(
                System.Text.RegularExpressions.Regex.Replace(cfg.ModelSize ?? "", "^yolo", "",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase),
                "-cls$", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        string imgsz = cfg.Imgsz.ToString(inv);
        string epochs = string.Create(inv, $"e{cfg.Epochs}");
        // A batch size of -1 is written as "bAuto".
        string batch = cfg.BatchSize != -1 ? string.Create(inv, $"b{cfg.BatchSize}") : "bAuto";
        double lr = double.IsFinite(cfg.Lr0) ? cfg.Lr0 : 0.001;
        // A non-finite Lr0 falls back to 0.001. The "0e+0" format gives one mantissa digit, so
        // 0.0005 becomes "lr5e-4" and 0.01 becomes "lr1e-2".
        string lr0 = "lr" + lr.ToString("0e+0", inv);
        string patience = string.Create(inv, $"p{cfg.Patience}");

        string deviceAbbrev = "";
        var dev = (cfg.Device ?? "").Trim();
        // A blank device or "auto" adds no token. A device starting with a digit, such as "0",
        // becomes "gpu0"; any other device is kept as typed.
        if (dev.Length > 0 && dev != "auto")
            deviceAbbrev = char.IsDigit(dev[0]) ? "gpu" + dev : dev;

        string outSize = "";
        // The output size appears only when the output is not a square of the training imgsz, so
        // 640x640 output with imgsz 640 adds nothing.
        if (output.OutputWidth != cfg.Imgsz || output.OutputHeight != cfg.Imgsz)
            outSize = string.Create(inv, $"{output.OutputWidth}x{output.OutputHeight}");

        var parts = new[] { archAbbrev, imgsz, epochs, batch, lr0, patience, deviceAbbrev, outSize };
        return string.Join("_", parts.Where(p => p.Length > 0));
    }
}
