namespace SelreRa.Core.Prep;

/// <summary>Progress payload for <see cref="PrepExtractionService.ExtractFramesAsync"/>.</summary>
public record PrepExtractionProgress(int Percent, long FramesWritten);
