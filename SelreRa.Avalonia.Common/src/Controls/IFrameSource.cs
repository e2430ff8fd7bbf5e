using SkiaSharp;

using SelreRa.Core.Imaging;

namespace SelreRa.Avalonia.Common.Controls;

/// <summary>
/// What the loupe peeks.
/// </summary>
public interface IFrameSource
{
	/// <summary>The frame as shown right now.</summary>
	RaldenixImage? FrameAsShown();

	/// <summary>The identity card.</summary>
	FrameStillInfo Info();

	/// <summary>Full resolution by demand: <c>null</c> where the source has none.</summary>
	System.Threading.Tasks.Task<FullFrame?> FullAsync(System.Threading.CancellationToken ct = default) =>
		System.Threading.Tasks.Task.FromResult<FullFrame?>(null);

	/// <summary>The source's full size, or <c>null</c>.</summary>
	(int, int)? FullSize => null;

	/// <summary>What the card calls the frames: "frame 12 of 15", "slot 2 of 4".</summary>
	string Kind
	{
		// Used in the card's wording, as in "frame 12 of 15".
		get;
	}
}
