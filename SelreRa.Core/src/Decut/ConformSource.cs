namespace SelreRa.Core.Decut;

/// <summary>One source (or one variant of a source) the conform may place shots from: its id in
/// the index, the rate it plays at, its frame count, whether the project already holds it, and
/// its rank in the caller's input order.</summary>
public sealed record ConformSource(string Id, double Fps, int Frames, bool InProject, int RootRank);
