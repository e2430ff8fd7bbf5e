using System.Text.Json.Serialization;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>One remembered package, as stored in the recents file.
/// <c>Available</c> is null until the startup existence check has looked at it — a row
/// whose package is gone is kept but dimmed, never silently dropped, so a
/// drive left behind doesn't erase the library in the sidebar.</summary>
public sealed record RecentPackage(string Path, bool? Available);

/// <summary>The library sidebar's collapsed row: a type code, a title, a tag,
/// a facts line and where it came from.</summary>
public sealed record RecentRowSummary(
    string TypeCode, string Title, string Tag, string Facts, string Place);
