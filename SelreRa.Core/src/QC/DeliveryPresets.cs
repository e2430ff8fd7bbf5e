using System;
using System.Collections.Generic;
using System.Linq;

namespace SelreRa.Core.QC;

/// Delivery presets: each one names a PSE, Signal, Blanking and frozen-frames
/// preset plus the check groups it arms, and applies them to a delivery
/// setup in one move.
public static class DeliveryPresets
{
    /// <summary>
    /// Ordinal match on Id; returns null for an unknown id rather than throwing.
    /// </summary>
    public static DeliveryPreset? ById(string id) =>
        All.FirstOrDefault(p => p.Id == id);

    /// What a preset selects, by ID. Apply copies these exact values INTO the
    /// setup and Matching reverses that.
    public static DeliveryValues Resolve(DeliveryPreset preset)
    {
        // Every referenced sub-preset must exist; a preset naming an unknown ID fails here instead
        // of applying a partial setup.
        var pse = PsePresets.ById(preset.PseId) ?? throw new InvalidOperationException(
            $"Unknown PSE preset {preset.PseId}");
        var signal = SignalPresets.ById(preset.SignalId) ?? throw new InvalidOperationException(
            $"Unknown Signal preset {preset.SignalId}");
        var blanking = BlankingProgramTypes.ById(preset.BlankingId) ?? throw new InvalidOperationException(
            $"Unknown Blanking preset {preset.BlankingId}");
        var freeze = FreezePresets.ById(preset.FreezeId) ?? throw new InvalidOperationException(
            $"Unknown frozen-frames preset {preset.FreezeId}");
        // Group switches the preset forces on or off; "frames" is armed when either frozen-frames
        // or black-frame detection is on.
        var groups = new Dictionary<string, bool>
        {
            ["signal"] = preset.Levels,
            ["picture"] = preset.Blanking,
            ["frames"] = preset.Freeze || preset.Black,
            ["pse"] = preset.Pse,
            ["hdr"] = preset.Hdr,
            ["container"] = preset.Container,
            ["caption"] = preset.Captions,
            ["ml"] = preset.Ml,
        };
        return new DeliveryValues(PseValues.Of(pse), freeze.MinFrames, freeze.YdifEpsilon,
            preset.Freeze, preset.Black, preset.Edit, preset.Hdr, preset.Captions,
            signal.AreaPct, signal.HdrRejectPct, blanking.Type, BlankingTuning.From(blanking), groups);
    }

    /// <summary>
    /// The preset path resolves its IDs first, then shares the values-based Apply so both paths
    /// produce the same setup.
    /// </summary>
    public static DeliverySetup Apply(DeliveryPreset preset, DeliverySetup setup) =>
        Apply(Resolve(preset), setup);

    /// Values-based path (the JSON preset list hands over its values + the
    /// open setup): same one move.
    public static DeliverySetup Apply(DeliveryValues v, DeliverySetup setup)
    {
        // Clamped runs after the preset values land, so the returned panes are always within the
        // clamped ranges even if a preset value is not.
        var panes = (setup.Panes with
        {
            // PSE: one transform maps every engine PSE knob.
            Pse = v.Pse.ApplyTo(setup.Panes.Pse),
            Frames = setup.Panes.Frames with
            {
                FreezeMinFrames = v.FreezeMinFrames,
                FreezeYdif = v.FreezeYdif,
                Freeze = v.Freeze,
                Black = v.Black,
                Edit = v.Edit,
            },
            // Explicit opt-ins: a preset selects them (or resets to off).
            OptIn = new OptInTuning(v.Hdr, v.Captions),
        }).Clamped();
        // Signal thresholds + program judging; the preset's groups override
        // the setup's.
        var groups = new Dictionary<string, bool>(setup.GroupsOn);
        // Only groups the preset names are overwritten; any other group keeps the setup's own
        // on/off state.
        foreach (var (g, t) in v.Groups) groups[g] = t;
        // Signal keeps every setting except the two thresholds the preset owns.
        var nextSetup = new DeliverySetup(panes,
            setup.Signal with { AreaPct = v.SignalAreaPct, HdrRejectPct = v.SignalHdrRejectPct },
            v.Program, v.Tuning, groups);
        return nextSetup;
    }

    /// The preset whose values the setup still carries, else null ("Custom").
    public static DeliveryPreset? Matching(DeliverySetup s)
    {
        // A setup matches when applying the preset leaves it unchanged; the first such preset in
        // All wins, so order matters if two presets resolve to the same values.
        return All.FirstOrDefault(p => Apply(p, s).Same(s));
    }

    /// <summary>
    /// Positional flags run Levels, Blanking, Freeze, Black, Pse, Hdr, Container, Captions, Ml,
    /// Edit, matching the field reads in Resolve.
    /// </summary>
    public static readonly IReadOnlyList<DeliveryPreset> All = new[]
    {
        new DeliveryPreset("default-broadcast", "Default broadcast",
            "General SDR broadcast hygiene (a reset): every pane on its default preset; " +
            "arms Levels, Blanking, Freeze, Black frames and PSE.",
            "default", "default", "broadcast-balanced", "default",
            true, true, true, true, true, false, false, false, false, false),
        new DeliveryPreset("uk-dpp-strict", "UK DPP strict",
            "UK file delivery (DPP / AS-11): PSE Ofcom UK + Signal EBU R 103 + Blanking master-strict " +
            "(Channel 4 v5.2) + frozen frames default; arms Levels, Blanking, Freeze, Black frames, PSE, " +
            "Container and Captions.",
            "ofcom-uk", "default", "master-strict", "default",
            true, true, true, true, true, false, true, true, false, false),
        new DeliveryPreset("web-wcag", "Web (WCAG)",
            "Web accessibility (WCAG 2.3.1): PSE WCAG 2.3.1 + Signal EBU R 103 + Blanking and frozen " +
            "frames default; arms Levels, Freeze, Black frames, PSE and Captions (Blanking off).",
            "wcag", "default", "broadcast-balanced", "default",
            true, false, true, true, true, false, false, true, false, false),
        new DeliveryPreset("hdr-mastering", "HDR mastering",
            "HDR mastering / QC (PQ or HLG): PSE BT.1702-3 HDR (Michelson 1/17) + Signal BT.2100 + " +
            "Blanking and frozen frames default; arms Levels, Blanking, Freeze, Black frames, PSE and HDR.",
            "bt1702-hdr-strict", "hdr-bt2100", "broadcast-balanced", "default",
            true, true, true, true, true, true, false, false, false, false),
    };
}
