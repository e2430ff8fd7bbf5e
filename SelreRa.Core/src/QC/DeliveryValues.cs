using System.Text.Json.Serialization;

namespace SelreRa.Core.QC;

/// <summary>
/// What a custom delivery preset carries: a value for each knob of <see cref="DeliveryPresets.Apply"/>,
/// read on the way out and written on the way in.
/// </summary>
public sealed record DeliveryValues(
    PseValues Pse,
    int FreezeMinFrames,
    double FreezeYdif,
    bool Freeze, bool Black, bool Edit, bool Hdr, bool Captions,
    double SignalAreaPct, double SignalHdrRejectPct,
    BlankingProgramType Program,
    BlankingTuning Tuning,
    IReadOnlyDictionary<string, bool> Groups)
{
    /// <summary>
    /// Only keys in ManagedGroups that the setup actually has are copied, so a group unknown to
    /// this build or absent from the controls never reaches a saved file.
    /// </summary>
    public static DeliveryValues Of(DeliverySetup s) => new(
        PseValues.Of(s.Panes.Pse), s.Panes.Frames.FreezeMinFrames, s.Panes.Frames.FreezeYdif,
        s.Panes.Frames.Freeze, s.Panes.Frames.Black, s.Panes.Frames.Edit, s.Panes.OptIn.Hdr, s.Panes.OptIn.Captions,
        s.Signal.AreaPct, s.Signal.HdrRejectPct, s.Program, s.Tuning,
        ManagedGroups.Where(s.GroupsOn.ContainsKey).ToDictionary(k => k, k => s.GroupsOn[k]));

    /// <summary>
    /// True when every part is present and each value lies in the range its tuning clamps it to,
    /// so a hand-edited file cannot carry a value the panes would never produce.
    /// </summary>
    [JsonIgnore]
    public bool IsValid =>
        Pse is not null && Tuning is not null && Groups is not null
        && Enum.IsDefined(Program)
        && FreezeMinFrames >= 2 && FreezeMinFrames <= 600
        && FreezeYdif >= 0.0 && FreezeYdif <= 1.0
        && SignalAreaPct >= 0.0 && SignalAreaPct <= SignalTuning.AreaMax
        && SignalHdrRejectPct >= 0.0 && SignalHdrRejectPct <= SignalTuning.HdrRejectMax
        && Tuning == Tuning.Clamped();

    /// <summary>What a file carries of the delivery groups, in a set that stays what this build means
    /// by one.</summary>
    public static readonly IReadOnlyList<string> ManagedGroups =
        ["signal", "picture", "frames", "pse", "hdr", "container", "caption", "ml"];
}
