/*
 * Immutable records carrying proxy files as the app shows them: per-file rows, a listing that
 * groups rows, and a snapshot of a proxy run's progress.
 */
namespace SelreRa.Agent;

/// <summary>One proxy file as the app sees it.</summary>
public sealed record AppProxyRow(string FilePath, string Title, string Detail, long SizeBytes,
	string State,
	bool CanActivate, string? Reason);

/// <summary>
/// Holds rows in two separate groups, ForOpenPackage and Others, beside the optional package,
/// folder and summary text.
/// </summary>
public sealed record AppProxyList(string? OpenPackage, string? Folder, string? Summary, bool Generating,
	IReadOnlyList<AppProxyRow> ForOpenPackage, IReadOnlyList<AppProxyRow> Others);

public sealed record AppProxyRun(string State, string Headline, string? Detail, string? Counts,
	double Fraction, string? Remaining, bool FromPlaylist, IReadOnlyList<string> Items);
