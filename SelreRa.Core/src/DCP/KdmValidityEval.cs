using System.Globalization;

namespace SelreRa.Core.DCP;

/// <summary>The verdict a KDM's validity window delivers at a point in time.</summary>
public enum KdmValidity
{
    /// <summary>No parseable window to judge.</summary>
    Unknown,

    /// <summary>The playback instant precedes the window's start.</summary>
    NotYetValid,

    /// <summary>Inside the window, with more than the soon window left.</summary>
    Valid,

    /// <summary>Inside the window, within <see cref="KdmValidityEval.SoonDays"/> of its end.</summary>
    ExpiringSoon,

    /// <summary>The playback instant is past the window's end.</summary>
    Expired,
    Expiring = ExpiringSoon,
}

/// <summary>
/// A KDM's validity judgement: the window against the playback instant.
/// </summary>
public static class KdmValidityEval
{
    /// <summary>How close to the end counts as soon, in days.</summary>
    public const int SoonDays = 14;

    /// <summary>
    /// The window judged at <paramref name="now"/>, with a phrase describing it.
    /// </summary>
    public static KdmValidity Evaluate(
        string? notBefore, string? notAfter, DateTimeOffset now, out string phrase)
    {
        // Times without an offset are taken as UTC, so the judgement does not depend on the
        // machine's time zone.
        var startOk = DateTimeOffset.TryParse(notBefore, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var start);
        var endOk = DateTimeOffset.TryParse(notAfter, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var end);
        if (!startOk || !endOk)
        {
            phrase = "validity unknown";
            return KdmValidity.Unknown;
        }

        // The displayed days are UTC dates, and they can differ from the local calendar day.
        var endDay = end.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var startDay = start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Both ends of the window are inclusive: now equal to start or end still counts as inside
        // it.
        if (now < start)
        {
            phrase = $"not valid until {startDay}";
            return KdmValidity.NotYetValid;
        }
        if (now > end)
        {
            phrase = $"expired {endDay}";
            return KdmValidity.Expired;
        }

        // Days are floored, so 23 hours left gives 0 and reads as "expires today", and 14.9 days
        // gives 14, which counts as soon.
        var daysLeft = (int)Math.Floor((end - now).TotalDays);
        if (daysLeft <= SoonDays)
        {
            phrase = daysLeft <= 0
                ? $"expires today ({endDay})"
                : $"expires in {daysLeft} day{(daysLeft == 1 ? "" : "s")} ({endDay})";
            return KdmValidity.ExpiringSoon;
        }
        phrase = $"valid until {endDay}";
        return KdmValidity.Valid;
    }
}
