/*
 * Builds a fixed lookup table that maps each As11 value to a row naming its code, its title and
 * its ordered list of track slots. Each row is written in compact group strings that Row expands
 * into slots at type initialization, and ToDictionary then keys the finished rows by value.
 * ForAs11 looks a value up and returns null when the table has no such key rather than throwing,
 * while All exposes the dictionary's values. Callers only read the table; nothing in this class
 * changes it after the static initializer has run.
 */
namespace SelreRa.Core.Audio;

/// <summary>One track slot of a track allocation.</summary>
public sealed record TrackSlot(string Label, ChannelKind Kind, string Mix);

/// <summary>One row of the track allocation table — an As11 value and its track slots.</summary>
public sealed record TrackAllocationRow(int As11Value, string Code, string Title,
    IReadOnlyList<TrackSlot> Tracks);

/// <summary>
/// The R 48 and R 123 track allocations, keyed by their As11 value.
///
/// Each group is written as "mix:labels". A leading '!' marks accessibility tracks,
/// '?' tracks of unknown use, '#' encoded data tracks (followed by a count), and
/// '-' unused tracks (followed by a count).
/// </summary>
public static class TrackAllocation
{
    /// <summary>
    /// Resolves a programme's track order by its As11 value.
    /// </summary>
    public static TrackAllocationRow? ForAs11(int as11Value) =>
        Rows.TryGetValue(as11Value, out var row) ? row : null;

    /// <summary>The table, in its As11 value order.</summary>
    public static IReadOnlyCollection<TrackAllocationRow> All => Rows.Values;

    /// <summary>The channel labels of a 5.1 group.</summary>
    private const string S51 = "L,R,C,LFE,Ls,Rs";

    /// <summary>
    /// Expands the group strings of one row into track slots, in group order and then in label
    /// order within each group, so a slot's index in the list is its track position. Row 2, for
    /// example, gets 1 + 1 + 1 + 5 = 8 slots: one mono mix, one unused slot, one international mono
    /// and five unused slots. Every group must contain a colon, because the slicing below relies on
    /// the index the search finds.
    /// </summary>
    private static TrackAllocationRow Row(int v, string code, string title, params string[] groups)
    {
        // Slots for every group are appended to this one list, so a group's slots start right
        // after the previous group's last slot.
        var tracks = new List<TrackSlot>();
        foreach (string group in groups)
        {
            // The split uses the last colon, so everything after it is the label list or count and
            // everything before it is the prefixed mix name.
            int colon = group.LastIndexOf(':');
            string key = group[..colon];
            string count = group[(colon + 1)..];
            // Only the first character of the key is tested for a marker; any other first
            // character, or an empty key, makes the group a plain programme group, here marked
            // 'P'.
            char kind = key.Length > 0 && "!#?-".Contains(key[0]) ? key[0] : 'P';
            // The marker is stripped from the mix name, so "#Encoded multichannel:2" gives the mix
            // "Encoded multichannel" and "-:4" gives an empty mix.
            string mix = kind == 'P' ? key : key[1..];

            // For '-' and '#' the text after the colon is a count parsed as an integer, not a
            // label list: "-:4" adds four Unused slots labelled "--" with an empty mix, and
            // "#Encoded multichannel:2" adds Data slots labelled "Encoded 1" and "Encoded 2" under
            // that mix. Every other group splits its text on commas into labels, so "?Stereo or
            // mono:L or M,R or M" gives the two Unknown labels "L or M" and "R or M". In plain
            // groups a label equal to "LFE" becomes Lfe and the others become Programme, so "5.1
            // mix:L,R,C,LFE,Ls,Rs" yields six slots with only the fourth marked Lfe. An "LFE"
            // label inside a '!' or '?' group would keep that group's kind.
            if (kind == '-')
                for (int i = 0; i < int.Parse(count); i++) tracks.Add(new TrackSlot("--", ChannelKind.Unused, ""));
            else if (kind == '#')
                for (int i = 0, n = int.Parse(count); i < n; i++)
                    tracks.Add(new TrackSlot($"Encoded {i + 1}", ChannelKind.Data, mix));
            else
                foreach (string label in count.Split(','))
                    tracks.Add(new TrackSlot(label, kind switch
                    {
                        '!' => ChannelKind.Accessibility,
                        '?' => ChannelKind.Unknown,
                        _ => label == "LFE" ? ChannelKind.Lfe : ChannelKind.Programme
                    }, mix));
        }
        // The row keeps the list built here as its Tracks, exposed through the read-only list
        // interface.
        return new TrackAllocationRow(v, code, title, tracks);
    }

    /// <summary>
    /// The array is built once, when the type is first initialized, and turned into a dictionary
    /// keyed by As11Value. ToDictionary throws on a repeated key, so each row needs its own value.
    /// The values listed here run from 0 to 52 with no gaps or repeats, giving 53 rows. The count
    /// in each '-' or '#' group must parse as an integer, or initialization fails with an
    /// exception.
    /// </summary>
    private static readonly Dictionary<int, TrackAllocationRow> Rows = new TrackAllocationRow[]
    {
        Row(     0, "R 48 1a",  "Mono programme",
                 "Mono mix:M", "International sound:M"),
        Row(     1, "R 48 1b",  "Mono programme",
                 "Mono mix:M", "-:1", "International sound:M", "-:1"),
        Row(     2, "R 48 1c",  "Mono programme",
                 "Mono mix:M", "-:1", "International sound:M", "-:5"),
        Row(     3, "R 48 2a",  "Stereo programme",
                 "Stereo mix:L,R"),
        Row(     4, "R 48 2b",  "Stereo programme",
                 "Stereo mix:L,R", "International sound:L,R"),
        Row(     5, "R 48 2c",  "Stereo programme",
                 "Stereo mix:L,R", "International sound:L,R", "-:4"),
        Row(     6, "R 48 3a",  "Two complete stereo programmes",
                 "First programme:L,R", "Second programme:L,R"),
        Row(     7, "R 48 3b",  "Two complete stereo programmes",
                 "First programme:L,R", "Second programme:L,R", "-:4"),
        Row(     8, "R 48 4a",  "Mono with separate commentary",
                 "Commentary:M", "International sound:M"),
        Row(     9, "R 48 4b",  "Mono with separate commentary",
                 "Commentary:M", "-:1", "International sound:M", "-:1"),
        Row(    10, "R 48 4c",  "Mono with separate commentary",
                 "Commentary:M", "-:1", "International sound:M", "-:5"),
        Row(    11, "R 48 5a",  "Stereo international sound with commentaries",
                 "First commentary:M", "Second commentary:M", "International sound:L,R"),
        Row(    12, "R 48 5b",  "Stereo international sound with commentaries",
                 "First commentary:M", "Second commentary:M", "International sound:L,R", "-:4"),
        Row(    13, "R 48 6a",  "Stereo with separate commentary",
                 "Commentary:L,R", "International sound:L,R"),
        Row(    14, "R 48 6b",  "Stereo with separate commentary",
                 "Commentary:L,R", "International sound:L,R", "-:4"),
        Row(    15, "R 48 7a",  "Non-mixed mono programme",
                 "Speech:M", "Music:M", "Effects 1:M", "Effects 2:M"),
        Row(    16, "R 48 7b",  "Non-mixed mono programme",
                 "Speech:M", "Music:M", "Effects 1:M", "Effects 2:M", "-:4"),
        Row(    17, "R 48 8a",  "Mono programme and SAP",
                 "Mono mix:M", "!SAP:M"),
        Row(    18, "R 48 8b",  "Mono programme and SAP",
                 "Mono mix:M", "!SAP:M", "International sound:L,R"),
        Row(    19, "R 48 8c",  "Mono programme and SAP",
                 "Mono mix:M", "!SAP:M", "International sound:L,R", "-:4"),
        Row(    20, "R 48 9a",  "Stereo programme and SAP",
                 "Stereo mix:L,R", "!SAP:M", "-:1"),
        Row(    21, "R 48 9b",  "Stereo programme and SAP",
                 "Stereo mix:L,R", "!SAP:M", "-:5"),
        Row(    22, "R 48 10a", "Multichannel sound (encoded)",
                 "#Encoded multichannel:2"),
        Row(    23, "R 48 11a", "Multichannel sound with stereo",
                 "Stereo mix:L,R", "#Encoded multichannel:2"),
        Row(    24, "R 48 11b", "Multichannel sound with stereo",
                 "Stereo mix:L,R", $"5.1 mix:{S51}"),
        Row(    25, "R 48 11c", "Multichannel sound with stereo",
                 $"5.1 mix:{S51}", "Stereo mix:L,R"),
        Row(    26, "R 123 2a", "Encoded MCA",
                 "#Encoded multichannel:2"),
        Row(    27, "R 123 4a", "Stereo with encoded MCA",
                 "Stereo mix:L,R", "#Encoded multichannel:2"),
        Row(    28, "R 123 4b", "Stereo with IT or EFX",
                 "Stereo mix:L,R", "IT or EFX:L,R"),
        Row(    29, "R 123 4c", "Stereo with AD or FL",
                 "Stereo mix:L,R", "AD or foreign language:L,R"),
        Row(    30, "R 123 8a", "Stereo with discrete MCA",
                 "Stereo mix:L,R", $"5.1 mix:{S51}"),
        Row(    31, "R 123 8b", "Discrete MCA with stereo",
                 $"5.1 mix:{S51}", "Stereo mix:L,R"),
        Row(    32, "R 123 8c", "Discrete MCA with 2 x mono",
                 $"5.1 mix:{S51}", "?Additional mono:M1,M2"),
        Row(    33, "R 123 8d", "2 x stereo with 2 x encoded MCA",
                 "Stereo mix:L,R", "Stereo EFX:L,R",
                 "#Encoded multichannel mix:2", "#Encoded multichannel EFX:2"),
        Row(    34, "R 123 8e", "2 x stereo with 2 x encoded MCA",
                 "Stereo mix:L,R", "#Encoded multichannel mix:2",
                 "Stereo EFX:L,R", "#Encoded multichannel EFX:2"),
        Row(    35, "R 123 8f", "Stereo with M/S and/or B-format ambisonics",
                 "Stereo mix:L,R", "?M/S:M,S", "?B-format:W,X,Y,Z"),
        Row(    36, "R 123 8g", "Stereo with AD or FL and IT and encoded MCA",
                 "Stereo mix:L,R", "AD or foreign language:L,R",
                 "International sound:L,R", "#Encoded multichannel:2"),
        Row(    37, "R 123 8h", "Stereo with encoded MCA and IT and AD/FL",
                 "Stereo mix:L,R", "#Encoded multichannel mix:2",
                 "International sound:L,R", "AD or foreign language:L,R"),
        Row(    38, "R 123 8i", "Stereo with IT/ME and IT and encoded MCA",
                 "Stereo mix:L,R", "IT or M&E:L,R",
                 "International sound:L,R", "#Encoded multichannel mix:2"),
        Row(    39, "R 123 12a", "Stereo with discrete MCA + encoded MCA + mono/stereo",
                 "Stereo mix:L,R", $"5.1 mix:{S51}",
                 "#Encoded multichannel (optional):2", "?Additional:A1,A2"),
        Row(    40, "R 123 12b", "Discrete MCA with stereo + encoded MCA + mono/stereo",
                 $"5.1 mix:{S51}", "Stereo mix:L,R",
                 "#Encoded multichannel (optional):2", "?Additional:A1,A2"),
        Row(    41, "R 123 12c", "2 x stereo with 2 x encoded MCA + extra mono/stereo",
                 "Stereo mix:L,R", "Stereo EFX:L,R",
                 "#Encoded multichannel mix:2", "#Encoded multichannel EFX:2",
                 "?Additional:A1,A2,A3,A4"),
        Row(    42, "R 123 12d", "2 x stereo with 2 x encoded MCA + extra mono/stereo",
                 "Stereo mix:L,R", "#Encoded multichannel mix:2",
                 "Stereo EFX:L,R", "#Encoded multichannel EFX:2",
                 "?Additional:A1,A2,A3,A4"),
        Row(    43, "R 123 12e", "Discrete MCA + extra mono/stereo + encoded MCA + encoded M&E",
                 $"5.1 mix:{S51}", "?Stereo or mono:L or M,R or M",
                 "#Encoded multichannel:2", "#Encoded M&E:2"),
        Row(    44, "R 123 12f", "Stereo with encoded MCA and IT and discrete MCA",
                 "Stereo mix:L,R", "#Encoded multichannel:2",
                 "International sound:L,R", $"5.1 mix:{S51}"),
        Row(    45, "R 123 12g", "Stereo with IT + discrete MCA + encoded MCA",
                 "Stereo mix:L,R", "International sound:L,R",
                 $"5.1 mix:{S51}", "#Encoded multichannel:2"),
        Row(    46, "R 123 12h", "Three languages: stereo and encoded MCA each",
                 "Stereo mix, language 1:L,R", "#Encoded multichannel, language 1:2",
                 "Stereo mix, language 2:L,R", "#Encoded multichannel, language 2:2",
                 "Stereo mix, language 3:L,R", "#Encoded multichannel, language 3:2"),
        Row(    47, "R 123 16a", "2 x stereo with 2 x discrete MCA",
                 "Stereo mix:L,R", $"5.1 mix:{S51}",
                 "Stereo EFX:L,R", "5.1 EFX:L,R,C,LFE,Ls,Rs"),
        Row(    48, "R 123 16b", "2 x stereo with 2 x discrete MCA",
                 $"5.1 mix:{S51}", "Stereo mix:L,R",
                 "5.1 EFX:L,R,C,LFE,Ls,Rs", "Stereo EFX:L,R"),
        Row(    49, "R 123 16c", "2 x stereo with 2 x discrete MCA",
                 "Stereo mix:L,R", "Stereo EFX:L,R",
                 "5.1 mix:L,R,C,LFE,Ls,Rs", "5.1 EFX:L,R,C,LFE,Ls,Rs"),
        Row(    50, "R 123 16d", "Dual language: 2 x discrete MCA + 2 x mono/stereo or AD",
                 "5.1 mix, language 1:L,R,C,LFE,Ls,Rs", "?Additional, language 1:A1,A2",
                 "5.1 mix, language 2:L,R,C,LFE,Ls,Rs", "?Additional, language 2:A1,A2"),
        Row(    51, "R 123 16e", "Dual language: 2 x discrete MCA + 2 x mono/stereo or AD",
                 "5.1 mix, language 1:L,R,C,LFE,Ls,Rs", "5.1 mix, language 2:L,R,C,LFE,Ls,Rs",
                 "?Additional, language 1:A1,A2", "?Additional, language 2:A1,A2"),
        Row(    52, "R 123 16f", "Triple language: 3 x stereo + 3 x encoded MCA + 2 x mono/stereo or AD",
                 "Stereo mix, language 1:L,R", "#Encoded multichannel, language 1:2",
                 "Stereo mix, language 2:L,R", "#Encoded multichannel, language 2:2",
                 "Stereo mix, language 3:L,R", "#Encoded multichannel, language 3:2",
                 "?Additional:A1,A2,A3,A4"),
    }.ToDictionary(r => r.As11Value);
}
