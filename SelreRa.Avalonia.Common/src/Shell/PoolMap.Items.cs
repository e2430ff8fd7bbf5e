using System.Collections.Generic;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>The look of one band in the pool bar: its pattern, the resource key of its ink, and how
/// strongly it is filled.</summary>
public sealed record PoolBandStyle(LanePattern Pattern, string InkKey, double FillOpacity);

/// <summary>One band of a segmented pool bar: how much of the bar it covers and the style it is
/// drawn in.</summary>
public sealed record PoolBand(PoolBandStyle Style, double Fraction);

/// <summary>One pool in the card stack: its key, relative size, labels, and its segmented composition.
/// Fractions of the pool's bands must sum to one; <see cref="Ghost"/> marks a placeholder of that size.</summary>
public sealed record PoolMapItem(string Key, double Value, string Label, string Sub, IReadOnlyList<PoolBand> Bands, bool Ghost, bool CanDrill);
