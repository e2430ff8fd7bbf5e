/*
 * Sorts free-text skip reasons into three classes by their leading phrase and counts them, so
 * reports can separate benign skips (not applicable, operator-disabled) from checks that could not
 * run.
 */
namespace SelreRa.Core.DCP;

public static class SkipClassifier
{
    public static SkipClass Classify(string? reason)
    {
        // Null becomes empty and leading whitespace is ignored; prefixes match case-insensitively.
        var text = (reason ?? string.Empty).TrimStart();
        if (text.StartsWith("Not applicable", StringComparison.OrdinalIgnoreCase))
        {
            return SkipClass.NotApplicable;
        }

        if (text.StartsWith("Turned off for this run", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("Disabled by operator", StringComparison.OrdinalIgnoreCase))
        {
            return SkipClass.DisabledByOperator;
        }

        // Any other reason, including an empty one, counts as did not run.
        return SkipClass.DidNotRun;
    }

    public static SkipTally Tally<T>(IEnumerable<T> items, Func<T, string?> reasonOf)
    {
        var notApplicable = 0;
        var disabled = 0;
        var didNotRun = 0;
        foreach (var item in items)
        {
            switch (Classify(reasonOf(item)))
            {
                case SkipClass.NotApplicable: notApplicable++; break;
                case SkipClass.DisabledByOperator: disabled++; break;
                default: didNotRun++; break;
            }
        }

        return new SkipTally(notApplicable, disabled, didNotRun);
    }

    public readonly record struct SkipTally(int NotApplicable, int Disabled, int DidNotRun)
    {
        public int Total => NotApplicable + Disabled + DidNotRun;
        /// <summary>
        /// Only did-not-run entries mark a gap; the other two classes count as benign.
        /// </summary>
        public bool HasGap => DidNotRun > 0;
        public int Benign => NotApplicable + Disabled;

        /// <summary>
        /// Lists nonzero counts in the order disabled, not applicable, could not run; all-zero
        /// gives an empty string. For example, (2, 1, 0) gives "1 disabled · 2 not applicable".
        /// </summary>
        public string Describe(string separator = " · ")
        {
            var parts = new List<string>(3);
            if (Disabled > 0)
            {
                parts.Add($"{Disabled} disabled");
            }

            if (NotApplicable > 0)
            {
                parts.Add($"{NotApplicable} not applicable");
            }

            if (DidNotRun > 0)
            {
                parts.Add($"{DidNotRun} could not run");
            }

            return string.Join(separator, parts);
        }
    }
}
