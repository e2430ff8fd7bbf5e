using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using SelreRa.Avalonia.Common.Shell;
using SelreRa.Core.DCP;

namespace SelreRa.DCP.Host.Avalonia;

/// <summary>One ISDCF name field as a built/inspected row: its value, what it means, how it correlates
/// with what the package itself records, and a status line describing that standing.</summary>
public sealed class DcncFieldRow
{
    public string DisplayName { get; init; } = "";
    public string Value { get; init; } = "";
    public string Meaning { get; init; } = "";
    /// <summary>What the field itself is (its ISDCF definition).</summary>
    public string FieldTip { get; init; } = "";
    /// <summary>The canonical ISDCF field name.</summary>
    public string NameTip { get; init; } = "";
    public bool IsVerified { get; init; }
    public bool IsMismatch { get; init; }
    /// <summary>True when the field contradicts the package but the mismatch is only advisory.</summary>
    public bool IsAdvisoryMismatch { get; init; }
    public bool IsUnrecognized { get; init; }
    /// <summary>True when the value was taken from the name only and not checked against the package.</summary>
    public bool IsInferred { get; init; }
    /// <summary>True for a descriptive-only field: read for the reader's recognition, not checked against the package.</summary>
    public bool IsDescriptive { get; init; }
    /// <summary>True when the name carries no token for this field.</summary>
    public bool IsAbsent { get; init; }
    /// <summary>True when the row carries advisory context to surface (see <see cref="Advisory"/>).</summary>
    public bool HasAdvisory { get; init; }
    /// <summary>The status line beneath the value: the field's standing against the package.</summary>
    public string GlyphTip { get; init; } = "";
    /// <summary>The advisory for this field, shown beneath the status line. Empty when there is none.</summary>
    public string Advisory { get; init; } = "";
    /// <summary>The value as name segments, coloured by kind.</summary>
    public IReadOnlyList<IsdcfNameSegment> CodeSegments { get; init; } = System.Array.Empty<IsdcfNameSegment>();

    public static DcncFieldRow From(IsdcfField f)
    {
        // The field's own correlation detail wins; otherwise a standard line per correlation.
        string hint = f.CorrelationDetail ?? "";
        // A non-empty detail from the field replaces the standard line; null and empty both fall
        // through to the switch. An unknown correlation leaves the status line empty.
        if (hint.Length == 0)
            hint = f.Correlation switch
            {
                IsdcfCorrelation.Verified =>
                    "Matches what is in the package.",
                IsdcfCorrelation.Mismatch =>
                    "The name contradicts the package. Investigate before sign-off.",
                IsdcfCorrelation.Inferred =>
                    "Taken from the name only; the app does not check this field against the package yet.",
                IsdcfCorrelation.NotApplicable =>
                    "Descriptive only — not checked against the package. The value is read from the composition title.",
                IsdcfCorrelation.Missing =>
                    "This field is missing from the name. The convention asks for every field (NULL when it does not apply); this does not affect the DCP.",
                IsdcfCorrelation.Unrecognized =>
                    "This part of the name could not be read under the convention. Nothing in the package was compared.",
                _ => "",
            };

        return new DcncFieldRow
        {
            DisplayName = f.DisplayName,
            Value = f.Value,
            Meaning = f.Meaning,
            FieldTip = f.FieldDefinition,
            NameTip = "ISDCF canonical field name: " + f.Name,
            IsVerified = f.Correlation == IsdcfCorrelation.Verified,
            IsMismatch = f.Correlation == IsdcfCorrelation.Mismatch && f.MismatchSeverity != IsdcfMismatchSeverity.Advisory,
            IsAdvisoryMismatch = f.Correlation == IsdcfCorrelation.Mismatch && f.MismatchSeverity == IsdcfMismatchSeverity.Advisory,
            IsUnrecognized = f.Correlation == IsdcfCorrelation.Unrecognized,
            IsInferred = f.Correlation == IsdcfCorrelation.Inferred,
            IsDescriptive = f.Correlation == IsdcfCorrelation.NotApplicable,
            IsAbsent = f.Correlation == IsdcfCorrelation.Missing,
            GlyphTip = hint,
            Advisory = f.Advisory ?? "",
            HasAdvisory = f.HasAdvisory,
            // One segment, kind-coloured; the field name is attached only when the field is present in the name.
            CodeSegments = new[]
            {
                new IsdcfNameSegment(
                    f.Value,
                    IsdcfNameSegments.KindOf(f),
                    !f.IsMissing && f.Correlation != IsdcfCorrelation.Missing ? f.Name : null)
            },
        };
    }
}

/// <summary>One recorded or derived fact about a package, as a label/value row.</summary>
public sealed class MetaRow
{
    public string Label { get; init; } = "";
    public string Value { get; init; } = "";
    /// <summary>A plain-English explanation of the row. Empty when there is nothing beyond the label.</summary>
    public string Tip { get; init; }
    /// <summary>A caption shown beside the value.</summary>
    public string Hint { get; init; }
    /// <summary>
    /// Null and empty hints both count as no caption.
    /// </summary>
    public bool HasHint => !string.IsNullOrEmpty(Hint);
    // Presentation class: title, mono, chip, badge, path and source rows render differently from a plain row.
    public bool IsTitle { get; init; }
    public bool IsMono { get; init; }
    public bool IsChip { get; init; }
    public bool IsBadge { get; init; }
    public bool IsPath { get; init; }
    public bool IsOvSource { get; init; }
    /// <summary>The folder to reveal for a <see cref="IsPath"/> row.</summary>
    public string RevealPath { get; init; }
    /// <summary>True when the value is rendered dimmed.</summary>
    public bool IsDimValue { get; init; }
    /// <summary>
    /// True only when no presentation flag is set; a row with several flags is still not plain.
    /// </summary>
    public bool IsPlain => !IsTitle && !IsMono && !IsChip && !IsBadge && !IsPath && !IsOvSource;
}

/// <summary>
/// One category checkbox: its state is read through <see cref="StateOf"/> and changes are passed on through
/// <see cref="SetCategory"/>.
/// </summary>
public sealed class CategoryToggle : ObservableObject
{
    public CategoryToggle (string key, string label, string tooltip)
    {
        Key = key;
        Label = label;
        Tooltip = tooltip ?? "";
    }

    public string Key { get; }
    public string Label { get; }
    public string Tooltip { get; }
    internal Func<string, CategorySelection>? StateOf { get; set; }
    internal Action<string, bool>? SetCategory { get; set; }
    /// <summary>
    /// With no state source attached, every category reads as included, so the box shows checked.
    /// </summary>
    private CategorySelection State => StateOf?.Invoke(Key) ?? CategorySelection.Included;

    /// <summary>True unless the category is explicitly excluded.</summary>
    public bool IsOn
    {
        // Indeterminate and immune states both read as on; only explicit exclusion reads off.
        get => State != CategorySelection.ExplicitlyExcluded;
        set => SetCategory?.Invoke(Key, value);
    }

    /// <summary>Three states on one checkbox: checked when included, unchecked when explicitly excluded,
    /// indeterminate otherwise. An immune category cannot be switched off.</summary>
    public bool? CheckState
    {
        get => State switch
        {
            CategorySelection.Included => true,
            CategorySelection.ExplicitlyExcluded => false,
            _ => null,
        };
        set
        {
            // A cleared (indeterminate) box counts as on. An immune category refuses being
            // unchecked and is turned on instead; the stored state decides what the box then
            // shows.
            bool on = value ?? true;
            if (State == CategorySelection.Immune && value == false) on = true;
            SetCategory?.Invoke(Key, on);
        }
    }

    /// <summary>
    /// State lives outside this object, so the owner must call this after changing selections or
    /// both bindings stay stale.
    /// </summary>
    public void Refresh ()
    {
        OnPropertyChanged(nameof(IsOn));
        OnPropertyChanged(nameof(CheckState));
    }
}

/// <summary>
/// One row of the KDM panel's key table: whether the key matches the open package, and its validity state.
/// </summary>
public sealed class KdmKeyRow
{
    public bool MatchesOpenPackage { get; init; }
    public KdmValidity ValidityState { get; init; }
    public string KeyType { get; init; } = "";
    public string KeyId { get; init; } = "";
    /// <summary>The validity window as display text.</summary>
    public string ValidityPhrase { get; init; } = "";

    /// <summary>A check mark only when this key matches the open package; empty otherwise.</summary>
    public string MatchGlyph => MatchesOpenPackage ? "✔" : "";

    /// <summary>Plain-English tip for the package match indicator.</summary>
    public string MatchTip => MatchesOpenPackage
        ? "This key matches a KeyId required by the currently open package."
        : "This key is not referenced by the open package (or no package is open).";

    /// <summary>Glyph that carries the validity state via its fill.</summary>
    public string ValidityGlyph => "●";

    /// <summary>Resource key for the glyph fill: valid OK, expiring soon Warning, expired or not yet valid Error.</summary>
    public string ValidityBrushKey => ValidityState switch
    {
        KdmValidity.Valid => "Raldenix.OkBrush",
        KdmValidity.ExpiringSoon => "Raldenix.WarnBrush",
        KdmValidity.Expired => "Raldenix.ErrorBrush",
        KdmValidity.NotYetValid => "Raldenix.ErrorBrush",
        _ => "Raldenix.TextDimBrush",
    };

    /// <summary>Plain-English tip paired with <see cref="ValidityBrushKey"/> for the validity glyph.</summary>
    public string ValidityTip => ValidityState switch
    {
        KdmValidity.Valid => "These content keys are valid now.",
        KdmValidity.ExpiringSoon => "These content keys expire soon — re-issue the KDM before this date to avoid a dark screening.",
        KdmValidity.Expired => "These content keys are EXPIRED; decoded playback will fail until a fresh KDM is issued.",
        KdmValidity.NotYetValid => "These content keys are not valid YET; decoded playback will fail until the window opens.",
        _ => "The validity window could not be read from this KDM.",
    };
}

/// <summary>A KeyId the open package requires that no loaded KDM key matches.</summary>
public sealed class KdmMissingRow
{
    public string KeyId { get; init; } = "";
    /// <summary>
    /// These texts are fixed; the row varies only by KeyId.
    /// </summary>
    public string Glyph => "⚠";
    public string Note => "Required by the open package; no matching content key is loaded.";
}

/// <summary>The editable style of a burn-in overlay: anchor position, size, opacity and offsets.</summary>
public sealed partial class OverlayStyleVm : ObservableObject
{
    [ObservableProperty] private int _positionIndex;
    [ObservableProperty] private decimal? _size;
    [ObservableProperty] private decimal? _opacity;
    [ObservableProperty] private int _offsetXPct;
    [ObservableProperty] private int _offsetYPct;

    private readonly Action _changed;
    private bool _setting;

    public OverlayStyleVm (Action changed) => _changed = changed;

    /// <summary>
    /// Sets anchor and offsets as one change: while _setting is true the anchor handler keeps the
    /// given offsets instead of zeroing them, and the offset handlers stay quiet, so _changed fires
    /// once at the end. Offsets are clamped to -100..100, so 150 becomes 100.
    /// </summary>
    public void SetPlace (int positionIndex, int offsetXPct, int offsetYPct)
    {
        // The flag is cleared in finally so a throwing setter cannot leave later edits silently
        // suppressed.
        _setting = true;
        try
        {
            PositionIndex = positionIndex;
            OffsetXPct = Math.Clamp(offsetXPct, -100, 100);
            OffsetYPct = Math.Clamp(offsetYPct, -100, 100);
        }
        finally
        {
            _setting = false;
        }
        _changed();
    }

    /// <summary>
    /// An out-of-range PositionIndex is clamped into the known anchor names rather than cast
    /// blindly. Unset size falls back to 40 and unset opacity to 100; decimals round to the nearest
    /// int, halves to even, so 40.5 becomes 40.
    /// </summary>
    public OverlayStyle ToStyle () =>
        new OverlayStyle(
            (BurnInAnchor)Math.Clamp(PositionIndex, 0, OverlayStyle.PositionNames.Length - 1),
            (int)Math.Round(Size ?? 40m),
            (int)Math.Round(Opacity ?? 100m),
            OffsetXPct,
            OffsetYPct);

    /// <summary>
    /// Place goes first through SetPlace so the anchor handler does not wipe the loaded offsets.
    /// Size and opacity each notify separately afterwards.
    /// </summary>
    public void Load (OverlayStyle s)
    {
        SetPlace((int)s.Anchor, s.OffsetXPct, s.OffsetYPct);
        Size = (decimal)s.Size;
        Opacity = (decimal)s.OpacityPct;
    }

    // A new anchor resets the offsets, unless the place is being set as a whole.
    partial void OnPositionIndexChanged (int value)
    {
        // An anchor picked on its own zeroes both offsets; the flag stops each reset from raising
        // its own _changed, so one anchor edit notifies exactly once.
        if (!_setting)
        {
            _setting = true;
            OffsetXPct = 0;
            OffsetYPct = 0;
            _setting = false;
        }
        // Runs whether or not _setting is set, so SetPlace notifies twice when the anchor actually
        // changes: once here, once at its end.
        _changed();
    }

    partial void OnSizeChanged (decimal? value) => _changed();

    partial void OnOpacityChanged (decimal? value) => _changed();

    partial void OnOffsetXPctChanged (int value)
    {
        // Offset edits made inside SetPlace or the anchor reset are folded into that single
        // notification.
        if (!_setting) _changed();
    }

    partial void OnOffsetYPctChanged (int value)
    {
        if (!_setting) _changed();
    }
}

public sealed partial class PackageTab : ObservableObject
{
    [ObservableProperty] private bool _isSelected;

    public PackageTab (int index, string label, string tip)
    {
        Index = index;
        Label = label;
        Tip = tip;
    }

    public int Index { get; }
    public string Label { get; }
    public string Tip { get; }
}

/// <summary>
/// The run monitor's render state: whether a run is active, its outcome, the texts it shows, its progress
/// fraction and pips.
/// </summary>
public sealed record RunMonitorSnapshot (
    bool running,
    RunOutcome outcome,
    string actionedCaption,
    string sentence,
    double fraction,
    string remainingText,
    string caption,
    string counts,
    IReadOnlyList<RunPip> pips,
    double? currentFraction);
