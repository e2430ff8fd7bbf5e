/*
 * Immutable records describing an audio bus layout: soundfield channel sets, named buses with a
 * role and optional language and content tags, mappings from source indexes onto bus channels, and
 * severity-coded routing findings. BusLayout pairs the bus list with its assignments.
 */
namespace SelreRa.Core.Audio;

/// <summary>A soundfield layout — an ordered set of channels (SMPTE 2067-8 conventions).</summary>
public sealed record SoundfieldConfig(string Symbol, string Label, IReadOnlyList<string> Channels)
{
    public static readonly SoundfieldConfig Mono      = new("M",   "Mono",     ["M"]);
    public static readonly SoundfieldConfig Five1     = new("51",  "5.1",      ["L", "R", "C", "LFE", "Ls", "Rs"]);
    public static readonly SoundfieldConfig Seven1Ds  = new("71",  "7.1 DS",   ["L", "R", "C", "LFE", "Lss", "Rss", "Lrs", "Rrs"]);
    public static readonly SoundfieldConfig Seven1Sdds= new("SDS", "7.1 SDDS", ["L", "R", "C", "LFE", "Ls", "Rs", "Lc", "Rc"]);
    public static readonly SoundfieldConfig Six1      = new("61",  "6.1",      ["L", "R", "C", "LFE", "Ls", "Rs", "Cs"]);
    /// <summary>
    /// Built through User, so its symbol is empty and IsStandardSymbol is false, unlike the five
    /// symbol-bearing layouts above.
    /// </summary>
    public static readonly SoundfieldConfig Stereo    = User("Stereo", ["L", "R"]);

    public static SoundfieldConfig User(string label, params string[] channels) => new("", label, channels);

    public bool IsStandardSymbol => Symbol.Length > 0;
    public int Count => Channels.Count;
}

public sealed record AudioBus(
    string Name,
    SoundfieldConfig Config,
    BusRole Role,
    bool Monitor = false,
    string Language = "",
    string AudioContent = "",
    string AudioType = "",
    bool Assumed = false)
{
    public bool IsAccessibility => Role == BusRole.Accessibility;

    /// <summary>
    /// Init-only flags outside the positional parameters, so they default to false unless set with
    /// an object initializer or a with expression.
    /// </summary>
    public bool ConfirmedMono { get; init; }
    public bool ConfirmedStereo { get; init; }
}

/// <summary>
/// Refers to its bus by name and to the channel by label string, not by reference.
/// </summary>
public sealed record BusAssignment(int SourceIndex, string BusName, string BusChannel);

public sealed record RoutingFinding(RoutingSeverity Severity, string Code, string Message);

public sealed record BusLayout(IReadOnlyList<AudioBus> Buses, IReadOnlyList<BusAssignment> Assignments);
