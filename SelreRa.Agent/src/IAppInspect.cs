namespace SelreRa.Agent;

/// <summary>Read-only access to what the app has on screen.</summary>
public interface IAppInspect
{
	/// <summary>
	/// The default LoadedTimedText returns this list with a null package, so only override it when
	/// a package is known.
	/// </summary>
	IReadOnlyList<AppTimedTextTrack> TimedText();
	(string Player, string Backend, long DroppedFrames) Extra();
	IReadOnlyList<string> LogTail(int lines, string? contains);
	Task<AppFrame> CaptureWindowAsync(int maxWidth, CancellationToken ct);

	(string? Package, IReadOnlyList<AppTimedTextTrack> Tracks) LoadedTimedText() => (null, TimedText());
}
