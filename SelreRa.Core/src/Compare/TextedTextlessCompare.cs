/*
 * Declares a settings record with a shared all-defaults instance, a per-region difference record
 * with derived box size and fill, and a frame-pair record that holds regions and reports whether
 * any are text-like or not.
 */
using SelreRa.Core.QC;

namespace SelreRa.Core.Compare;

public sealed record TextedTextlessOptions(
	int Width = 320,
	int Height = 180,
	int DiffThreshold = 48,
	int MinRegionPixels = 8,
	int JoinGap = 3,
	double MaxTextHeightShare = 0.30,
	double MaxTextWidthShare = 0.95,
	double MinTextFill = 0.05,
	double MaxTextFill = 0.75,
	double MaxTextLevelSpread = 48,
	double PolarityShare = 0.8,
	double MinTextMeanDiff = 80,
	int MaxBlipFrames = 4,
	int MaxBlipGap = 16,
	int AlignMatchThreshold = 3,
	ulong AlignBitMask = 0x00FF_FFFF_FF00_0000UL,
	QcSeverity DifferenceSeverity = QcSeverity.Error,
	QcSeverity UnpairedSeverity = QcSeverity.Error)
{
	/// <summary>
	/// Built once with every parameter default and returned by each access.
	/// </summary>
	public static TextedTextlessOptions Default { get; } = new();
}

public readonly record struct DiffRegion(
	int X0,
	int Y0,
	int X1,
	int Y1,
	int Pixels,
	double MeanDiff,
	double LevelSpread,
	double Polarity,
	bool TextLike,
	string Why)
{
	/// <summary>
	/// Corners are inclusive, hence the +1: X0=10, X1=19 gives width 10.
	/// </summary>
	public int BoxWidth => X1 - X0 + 1;
	public int BoxHeight => Y1 - Y0 + 1;
	/// <summary>
	/// Share of the box covered by counted pixels: a 10x5 box with Pixels=20 gives 0.4.
	/// </summary>
	public double Fill => (double)Pixels / (BoxWidth * BoxHeight);
}

public sealed record FramePairDiff(
	int TextedFrame,
	int TextlessFrame,
	IReadOnlyList<DiffRegion> Regions)
{
	/// <summary>
	/// With an empty Regions list both flags are false; mixed lists make both true.
	/// </summary>
	public bool HasText => Regions.Any(r => r.TextLike);
	public bool HasOther => Regions.Any(r => !r.TextLike);
}
