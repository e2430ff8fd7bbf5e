using System.Text.RegularExpressions;

namespace SelreRa.Core.Audio;

/// Resolves what a DCP's audio channels <i>are</i>, from the labels its MXFs carry, the channel
/// count, and the convention. Pure and IO-free.
/// <remarks>
/// <list type="bullet">
///   <item>If the MXF names a channel, trust the name.</item>
///   <item>If it does not, and the file asserts the core soundfield, channels 1–6 of a file with at
///   least six channels are L R C LFE Ls Rs, and a two-channel file is L R.</item>
///   <item>Channels 7 and 8 of an eight-channel ISDCF file are a <i>flagged choice</i>, never
///   guessed. Above eight channels, ISDCF names 7 to 16.</item>
/// </list>
/// </remarks>
public static class DcpChannelModel
{
    /// <summary>
    /// Looks a raw MXF label up in the label table. <c>null</c> when the label is empty, a
    /// placeholder such as <c>Ch1</c>, or not known.
    /// </summary>
    public static (string Label, ChannelKind Kind)? Match(string raw)
    {
        // Placeholders such as "Ch1" or "7" are treated as unlabelled, so the caller falls back to
        // the convention instead of an unknown name.
        if (string.IsNullOrWhiteSpace(raw) || IsPlaceholder(raw))
            return null;
        if (!Known.TryGetValue(Normalise(raw), out var hit))
            return null;
        return hit;
    }

    /// <summary>
    /// Normalises a raw label so the table lookup is tolerant of punctuation and case. A leading
    /// <c>ch</c> or <c>sg</c> is dropped when what remains is a known name.
    /// </summary>
    private static string Normalise(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return "";
        // Only letters and digits survive, lowered. For example, "Left-Surround" becomes
        // "leftsurround" and "LFE 1" becomes "lfe1".
        var key = new string(raw.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        // The length check keeps a bare "ch" or "sg" as its own key. "Ch-L" becomes "chl", which
        // strips to "l".
        if (key.Length > 2
            && (key.StartsWith("ch", StringComparison.Ordinal) || key.StartsWith("sg", StringComparison.Ordinal)))
        {
            var rest = key.Substring(2);
            // The prefix is dropped only when the remainder is a known name, so a real label that
            // starts with ch or sg stays intact.
            if (Known.ContainsKey(rest))
                return rest;
        }
        return key;
    }

    /// <summary>Whether the convention fixes the core L R C LFE Ls Rs layout.</summary>
    private static bool HasCoreSoundfield(ChannelConvention c)
        => c is ChannelConvention.StereoAndFiveOne or ChannelConvention.IsdcfDcp;

    /// <summary>Whether the convention also names the ISDCF channels from 7 on.</summary>
    private static bool HasIsdcfExtensions(ChannelConvention c)
        => c == ChannelConvention.IsdcfDcp;

    /// <summary>The label list the UI keys on for one MXF.</summary>
    public static IReadOnlyList<DcpChannel> Resolve(IReadOnlyList<string>? rawLabels, int channelCount, ChannelConvention convention)
    {
        // A negative count yields an empty list rather than a throw from the List capacity.
        if (channelCount < 0)
            channelCount = 0;

        var result = new List<DcpChannel>(channelCount);
        for (int i = 0; i < channelCount; i++)
        {
            int index = i + 1;
            // Missing or null entries read as empty, so the convention decides those slots.
            string raw = rawLabels is null || i >= rawLabels.Count ? "" : rawLabels[i] ?? "";

            // An explicit label always wins, even in slots the convention would fix.
            if (!string.IsNullOrWhiteSpace(raw) && !IsPlaceholder(raw))
            {
                if (Known.TryGetValue(Normalise(raw), out var known))
                    result.Add(new DcpChannel(index, known.Label, known.Kind, ChannelProvenance.Labelled, raw));
                else
                    result.Add(new DcpChannel(index, raw.Trim(), ChannelKind.Unknown, ChannelProvenance.Unrecognised, raw));
                continue;
            }

            // This runs for slots 1–6 of any file with six or more channels. Files with 3, 4 or 5
            // channels match no rule and end up all Unknown.
            if (index <= 6 && channelCount >= 6 && HasCoreSoundfield(convention))
            {
                var core = IsdcfCore[i];
                result.Add(new DcpChannel(index, core.Label, core.Kind, ChannelProvenance.ConventionUnambiguous, raw));
                continue;
            }

            // The only layout below six channels that the convention fixes is two-channel L R.
            if (index <= 2 && channelCount == 2 && HasCoreSoundfield(convention))
            {
                result.Add(new DcpChannel(index, i == 0 ? "L" : "R", ChannelKind.Programme, ChannelProvenance.ConventionUnambiguous, raw));
                continue;
            }

            // The candidates pair by position: HI/VI-N, Lrs/Rrs, Lc/Rc. The label is just the
            // channel number, and the kind stays Unknown until someone chooses.
            if (channelCount == 8 && (index == 7 || index == 8) && HasIsdcfExtensions(convention))
            {
                string[] candidates = index == 7
                    ? new[] { "HI", "Lrs", "Lc" }
                    : new[] { "VI-N", "Rrs", "Rc" };
                result.Add(new DcpChannel(index, index.ToString(), ChannelKind.Unknown, ChannelProvenance.Ambiguous, raw, candidates));
                continue;
            }

            // Only the ISDCF convention reaches here. Under Smpte, channels from 7 on stay
            // Unknown. Channels above 16 are not in IsdcfHigh and fall through.
            if (channelCount > 8 && HasIsdcfExtensions(convention))
            {
                if (index == 7)
                {
                    result.Add(new DcpChannel(7, "HI", ChannelKind.Accessibility, ChannelProvenance.ConventionUnambiguous, raw));
                    continue;
                }
                if (index == 8)
                {
                    result.Add(new DcpChannel(8, "VI-N", ChannelKind.Accessibility, ChannelProvenance.ConventionUnambiguous, raw));
                    continue;
                }
                if (IsdcfHigh.TryGetValue(index, out var high))
                {
                    result.Add(new DcpChannel(index, high.Label, high.Kind, ChannelProvenance.ConventionUnambiguous, raw));
                    continue;
                }
            }

            // Fallback: neither a label nor the convention fixes this slot.
            result.Add(new DcpChannel(index, index.ToString(), ChannelKind.Unknown, ChannelProvenance.Unknown, raw));
        }
        return result;
    }

    /// <summary>
    /// True when a label says nothing but the channel's number: all digits, or <c>ch</c> /
    /// <c>channel</c> followed by digits.
    /// </summary>
    private static bool IsPlaceholder(string raw)
    {
        var trimmed = raw.Trim();
        if (trimmed.Length == 0)
            return true;

        int digits = 0;
        int letters = 0;
        foreach (var ch in trimmed)
        {
            if (char.IsDigit(ch))
                digits++;
            else if (char.IsLetter(ch))
                letters++;
        }
        // An all-digit label such as "07" is treated as a placeholder.
        if (digits == trimmed.Length)
            return true;

        // Separators are removed first, so "Ch_01", "ch-1" and "Channel 1" all compact to a ch
        // prefix.
        var compact = trimmed.ToLowerInvariant().Replace(" ", "").Replace("_", "").Replace("-", "");
        if (digits > 0
            && (compact.StartsWith("ch", StringComparison.Ordinal) || compact.StartsWith("channel", StringComparison.Ordinal)))
        {
            // A label with digits and at most seven letters (the length of "channel") counts as a
            // placeholder. For example, "Channel 3" has exactly seven.
            return letters <= "channel".Length;
        }
        return false;
    }

    /// <summary>One line for the status/log, e.g. <c>6ch: L R C LFE Ls Rs</c>; a <c>?</c> marks a
    /// channel whose position is uncertain, followed by the count of each provenance.</summary>
    public static string Describe(IReadOnlyList<DcpChannel>? ch)
    {
        if (ch is null || ch.Count == 0)
            return "0ch";

        // An unlabelled eight-channel ISDCF file reads "L R C LFE Ls Rs 7? 8?", with convention 6
        // and ambiguous 2.
        var labels = string.Join(" ", ch.Select(c => c.IsUncertain ? c.Label + "?" : c.Label));
        int labelled = ch.Count(c => c.Provenance == ChannelProvenance.Labelled);
        int convention = ch.Count(c => c.Provenance == ChannelProvenance.ConventionUnambiguous);
        int ambiguous = ch.Count(c => c.Provenance == ChannelProvenance.Ambiguous);
        int unrecognised = ch.Count(c => c.Provenance == ChannelProvenance.Unrecognised);
        int unknown = ch.Count(c => c.Provenance == ChannelProvenance.Unknown);

        return ch.Count + "ch: " + labels
            + "  (labeled " + labelled
            + ", convention " + convention
            + ", ambiguous " + ambiguous
            + ", unrecognised " + unrecognised
            + ", unknown " + unknown + ")";
    }

    /// <summary>
    /// The channel count from an audio-format string: an explicit "Nch", else a speaker layout
    /// (7.1, 5.1, 2.0/stereo, 1.0/mono). <b>0 when the layout is unrecognised.</b>
    /// </summary>
    public static int CountFromFormat(string audioFormat)
    {
        if (string.IsNullOrWhiteSpace(audioFormat))
            return 0;

        // An explicit count wins over any layout and is case-sensitive: "16ch" gives 16, but
        // "16CH" falls through to the layout checks.
        var m = Regex.Match(audioFormat, @"(\d+)\s*ch");
        if (m.Success && int.TryParse(m.Groups[1].Value, out var n))
            return n;

        // The layouts are tested from the largest down, so "5.1 + 2.0" gives 6.
        if (audioFormat.Contains("7.1"))
            return 8;
        if (audioFormat.Contains("5.1"))
            return 6;
        if (audioFormat.Contains("2.0") || audioFormat.Contains("Stereo", StringComparison.OrdinalIgnoreCase))
            return 2;
        if (audioFormat.Contains("1.0") || audioFormat.Contains("Mono", StringComparison.OrdinalIgnoreCase))
            return 1;
        return 0;
    }

    /// <summary>
    /// How many channels the monitored soundtrack really carries: the probed count when there is
    /// one, otherwise the count the audio-format string gives.
    /// </summary>
    public static int CountFor(string audioFormat, int probedCount)
        => probedCount <= 0 ? CountFromFormat(audioFormat) : probedCount;

    /// <summary>
    /// Canonical identity of a package's monitored source: the sound paths in order.
    /// </summary>
    public static string SourceKey(IEnumerable<string> soundPaths)
        => soundPaths is null ? "" : string.Join("\n", soundPaths);

    /// <summary>
    /// Resolves the channel display at the same time a render is accepted as installed. The current
    /// rows are kept while the same source and count are unchanged; otherwise label-free defaults are
    /// resolved, or <c>null</c> is returned when the count is unknown.
    /// </summary>
    public static IReadOnlyList<DcpChannel>? OnRender(
        IReadOnlyList<DcpChannel>? current,
        string currentSource,
        int count,
        string source,
        ChannelConvention convention = ChannelConvention.IsdcfDcp)
    {
        // An empty source never matches, so rows are only kept for an identified source. They are
        // also kept when the new count is unknown.
        if (current is { Count: > 0 }
            && !string.IsNullOrEmpty(source)
            && string.Equals(currentSource, source, StringComparison.Ordinal)
            && (count <= 0 || current.Count == count))
        {
            return current;
        }
        // Labels are not known at render time, so the rows come from the convention alone. A null
        // result means the channel count could not be determined.
        return count > 0 ? Resolve(null, count, convention) : null;
    }

    /// <summary>The label table. Keys are normalised (see <see cref="Normalise"/>).</summary>
    private static readonly Dictionary<string, (string Label, ChannelKind Kind)> Known = new(StringComparer.Ordinal)
    {
        ["l"] = ("L", ChannelKind.Programme),
        ["left"] = ("L", ChannelKind.Programme),
        ["r"] = ("R", ChannelKind.Programme),
        ["right"] = ("R", ChannelKind.Programme),
        ["c"] = ("C", ChannelKind.Programme),
        ["center"] = ("C", ChannelKind.Programme),
        ["centre"] = ("C", ChannelKind.Programme),
        ["lfe"] = ("LFE", ChannelKind.Lfe),
        ["lfe1"] = ("LFE", ChannelKind.Lfe),
        ["ls"] = ("Ls", ChannelKind.Programme),
        ["rs"] = ("Rs", ChannelKind.Programme),
        ["lss"] = ("Lss", ChannelKind.Programme),
        ["rss"] = ("Rss", ChannelKind.Programme),
        ["lrs"] = ("Lrs", ChannelKind.Programme),
        ["rrs"] = ("Rrs", ChannelKind.Programme),
        ["lc"] = ("Lc", ChannelKind.Programme),
        ["rc"] = ("Rc", ChannelKind.Programme),
        ["cs"] = ("Cs", ChannelKind.Programme),
        ["hi"] = ("HI", ChannelKind.Accessibility),
        ["vin"] = ("VI-N", ChannelKind.Accessibility),
        ["vi"] = ("VI-N", ChannelKind.Accessibility),
        ["m"] = ("M", ChannelKind.Programme),
        ["m1"] = ("M1", ChannelKind.Programme),
        ["m2"] = ("M2", ChannelKind.Programme),
        ["ltfs"] = ("Ltfs", ChannelKind.Programme),
        ["rtfs"] = ("Rtfs", ChannelKind.Programme),
        ["ltrs"] = ("Ltrs", ChannelKind.Programme),
        ["fsksyncsignalchannel"] = ("Sync", ChannelKind.Data),
        ["lt"] = ("Lt", ChannelKind.Programme),
        ["rt"] = ("Rt", ChannelKind.Programme),
        ["lst"] = ("Lst", ChannelKind.Programme),
        ["rst"] = ("Rst", ChannelKind.Programme),
        ["s"] = ("S", ChannelKind.Programme),
        ["mono"] = ("M", ChannelKind.Programme),
        ["leftsurround"] = ("Ls", ChannelKind.Programme),
        ["rightsurround"] = ("Rs", ChannelKind.Programme),
        ["lefttotal"] = ("Lt", ChannelKind.Programme),
        ["righttotal"] = ("Rt", ChannelKind.Programme),
        ["adssdc"] = ("AD data", ChannelKind.Data),
    };

    /// <summary>The core soundfield, channels 1–6.</summary>
    private static readonly (string Label, ChannelKind Kind)[] IsdcfCore =
    {
        ("L", ChannelKind.Programme),
        ("R", ChannelKind.Programme),
        ("C", ChannelKind.Programme),
        ("LFE", ChannelKind.Lfe),
        ("Ls", ChannelKind.Programme),
        ("Rs", ChannelKind.Programme),
    };

    /// <summary>The ISDCF names for channels 9–16.</summary>
    private static readonly Dictionary<int, (string Label, ChannelKind Kind)> IsdcfHigh = new()
    {
        [9] = ("Lc", ChannelKind.Programme),
        [10] = ("Rc", ChannelKind.Programme),
        [11] = ("Lrs", ChannelKind.Programme),
        [12] = ("Rrs", ChannelKind.Programme),
        [13] = ("Motion", ChannelKind.Data),
        [14] = ("Sync", ChannelKind.Data),
        [15] = ("Sign", ChannelKind.Data),
        [16] = ("--", ChannelKind.Unused),
    };
}
