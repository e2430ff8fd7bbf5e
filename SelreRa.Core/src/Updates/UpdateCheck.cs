using System.Globalization;

namespace SelreRa.Core.Updates;

/// <summary>Compares dotted numeric app versions; missing trailing parts count as 0.
/// Returns -1 / 0 / 1 (running vs available), or null when either is unparseable.</summary>
public static class UpdateCheck
{
    public static int? Compare(string a, string b)
    {
        var pa = Parts(a);
        var pb = Parts(b);
        if (pa is null || pb is null) return null;

        var len = Math.Max(pa.Length, pb.Length);
        for (var i = 0; i < len; i++)
        {
            // Missing parts count as 0, so "1.2" and "1.2.0" compare equal.
            var x = i < pa.Length ? pa[i] : 0;
            var y = i < pb.Length ? pb[i] : 0;
            if (x != y) return x < y ? -1 : 1;
        }
        return 0;
    }

    /// <summary>Evaluates the running build against one feed.</summary>
    public static UpdateVerdict Evaluate(string running, UpdateFeed? feed)
    {
        if (feed is null) return UpdateVerdict.Unknown;

        // A running build that is newer than the feed also counts as UpToDate.
        var cmp = Compare(running, feed.Version);
        return cmp switch
        {
            null => UpdateVerdict.Unknown,
            < 0 => UpdateVerdict.UpdateAvailable,
            _ => UpdateVerdict.UpToDate,
        };
    }

    /// <summary>Should the app say "update available" on its own at launch: the
    /// user allows it, the feed says a higher version exists, and that version
    /// is newer than any version the user chose to skip.</summary>
    public static bool ShouldNotifyAtStartup(bool enabled, UpdateVerdict verdict, string? feedVersion, string? skippedVersion)
    {
        if (!enabled || verdict != UpdateVerdict.UpdateAvailable) return false;
        if (string.IsNullOrWhiteSpace(skippedVersion)) return true;
        // An unreadable version on either side cannot be judged against the skip, so the user is
        // still notified.
        var vsSkipped = Compare(feedVersion!, skippedVersion!);
        return vsSkipped == null || vsSkipped > 0;
    }

    private static int[]? Parts(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return null;
        var parts = v.Trim().Split('.');
        var nums = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            // NumberStyles.None rejects signs, spaces and suffixes. That makes "1.2-beta" and
            // "1.-2" unparseable, and a part too large for int also fails.
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out nums[i]))
                return null;
        }
        return nums;
    }
}
