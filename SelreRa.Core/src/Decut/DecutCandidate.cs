namespace SelreRa.Core.Decut;

/// <summary>One diagonal of agreeing frames between the query and a candidate.</summary>
public sealed record DecutDiagonal(int Offset, int Votes, int FirstQueryFrame, int LastQueryFrame);

/// <summary>A shortlisted library file with the diagonals that voted for it.</summary>
public sealed record DecutCandidate(string Id, int Votes, long EstimatedSharedFrames, IReadOnlyList<DecutDiagonal> Diagonals);
