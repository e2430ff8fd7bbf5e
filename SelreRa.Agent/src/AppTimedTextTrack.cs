namespace SelreRa.Agent;

/// <summary>One timed-text track surfaced by the agent: either reel-embedded (with a `Reel` number) or a sidecar file.</summary>
public sealed record AppTimedTextTrack(string Label, string Language, string Kind, int? Reel, double Fps, int CueCount,
	IReadOnlyList<AppCue> Cues, IReadOnlyList<string> Warnings, bool Sidecar = false);
