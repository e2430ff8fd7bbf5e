namespace SelreRa.Core.QC;

/// <summary>What a custom delivery preset is: a name the reviewer gave it, the two times, and the values
/// it carries.</summary>
public sealed record CustomDeliveryPreset(string Name, DateTimeOffset Created, DateTimeOffset Modified,
    DeliveryValues Values)
{
    /// <summary>Whether a set of delivery controls is what this preset carries, for the list marking the
    /// one the reviewer is on.</summary>
    public bool Matches(DeliverySetup s) => DeliveryPresets.Apply(Values, s).Same(s);

    /// <summary>What this preset carries, each in the words the tab itself gives it: a PSE preset and
    /// a signal gate by their label where the values are one the tab offers, the blanking kind and the
    /// frozen-frame preset the same, and the analyzer groups by their ticks. It starts with when the
    /// preset was saved and last changed.</summary>
    public string Describe()
    {
        var text = new System.Text.StringBuilder();
        // Invariant culture keeps month names fixed whatever the machine's locale, while the time
        // itself is shown as local.
        text.Append("Saved ").Append(Created.LocalDateTime.ToString("d MMM yyyy HH:mm",
            System.Globalization.CultureInfo.InvariantCulture));
        // The change time is shown only when later than the save time, so an unedited preset gives
        // one time.
        if (Modified > Created)
            text.Append(", changed ").Append(Modified.LocalDateTime.ToString("d MMM yyyy HH:mm",
                System.Globalization.CultureInfo.InvariantCulture));

        PsePreset? pse = PsePresets.ById(Values.Pse.PresetId);
        // The label is used only when the stored values equal that preset's; a matching id with
        // edited values reads as custom.
        string pseWord = pse is not null && PseValues.Of(pse) == Values.Pse ? pse.Label : "custom values";

        // Gates compare within 1e-9 rather than exactly, so a percentage that went through a file
        // still finds its preset.
        SignalPreset? signal = SignalPresets.All.FirstOrDefault(s =>
            Math.Abs(s.AreaPct - Values.SignalAreaPct) < 1e-9
            && Math.Abs(s.HdrRejectPct - Values.SignalHdrRejectPct) < 1e-9);
        string signalWord = signal?.Label ?? "custom gates";

        string blankingWord = BlankingProgramTypes.For(Values.Program).Label;

        FreezePreset? freeze = FreezePresets.All.FirstOrDefault(f =>
            f.MinFrames == Values.FreezeMinFrames && Math.Abs(f.YdifEpsilon - Values.FreezeYdif) < 1e-9);
        string freezeWord = freeze?.Label ?? "custom values";

        text.Append(". Sets PSE ").Append(pseWord).Append(", Signal ").Append(signalWord)
            .Append(", Blanking ").Append(blankingWord).Append(", frozen frames ").Append(freezeWord);

        // A group missing from the saved dictionary lands in neither list, so it is left untouched
        // rather than reported as off.
        List<string> on = AnalyzerGroups.All.Where(g =>
            Values.Groups.TryGetValue(g.Key, out bool v) && v).Select(g => g.Title).ToList();
        List<string> off = AnalyzerGroups.All.Where(g =>
            Values.Groups.TryGetValue(g.Key, out bool v) && !v).Select(g => g.Title).ToList();

        text.Append("; ticks ").Append(on.Count == 0 ? "no group" : string.Join(", ", on));
        if (off.Count > 0)
            text.Append(" and switches ").Append(string.Join(", ", off)).Append(" off");
        text.Append(". Compression Artifacts, Audio and Codes are left as they are.");
        return text.ToString();
    }
}

/// <summary>The whole file, with its format's number.</summary>
public sealed class CustomDeliveryPresetFile
{
    /// <summary>
    /// Defaults to 1, so a new file always carries a format number.
    /// </summary>
    public int Version { get; set; } = 1;
    public CustomDeliveryPreset? Preset { get; set; }
}
