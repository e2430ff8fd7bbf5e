namespace SelreRa.Core.QC;

/// <summary>One named Deliver run profile: which measure set it carries per pane, and which groups it
/// switches on or off.</summary>
public sealed record DeliveryPreset(
    string Id, string Label, string Tip,
    // Per-pane measure profile ids.
    string? PseId, string? SignalId, string? BlankingId,
    string? FreezeId,
    bool Levels,
    bool Blanking,    // picture-framing check; a preset may disable it
    bool Freeze,
    bool Black, bool Pse, bool Hdr, bool Container,
    bool Captions,
    bool Edit,
    bool Ml);

/// <summary>The complete, launchable Deliver profile: the pane tunings, the signal tuning, the programme
/// type with its blanking tuning, and which groups are on.</summary>
public sealed record DeliverySetup(
    PaneTunings Panes, SignalTuning Signal,
    BlankingProgramType Program, BlankingTuning Tuning,
    IReadOnlyDictionary<string, bool> GroupsOn)
{
    /// <summary>
    /// Records compare their dictionary by reference, so the group switches are compared by
    /// content: same count and every key present with the same value, which with equal counts means
    /// the same key set. Order of entries does not matter.
    /// </summary>
    public bool Same(DeliverySetup o) => Panes == o.Panes && Signal == o.Signal
                                      && Program == o.Program && Tuning == o.Tuning
                                      && GroupsOn.Count == o.GroupsOn.Count
                                      && GroupsOn.All(kv => o.GroupsOn.TryGetValue(kv.Key, out var v) && v == kv.Value);
}
