namespace SelreRa.Core.Audio;

// Constructing and judging a bus layout. Construction is automatic; judging is
// left to the operator, who reads the findings.
public static class AudioBusModel
{
    // Build a bus layout from channel kinds: one MAIN bus for the programme
    // channels and one mono bus per accessibility channel. Everything else is
    // left unrouted for the operator to place.
    public static BusLayout AutoLayout(IReadOnlyList<DcpChannel> channels)
    {
        var buses = new List<AudioBus>();
        var assignments = new List<BusAssignment>();
        if (channels == null || channels.Count == 0)
            return new BusLayout(buses, assignments);

        // Programme: all programme channels go into one MAIN bus.
        var pgm = channels.Where(c => c.Kind is ChannelKind.Program or ChannelKind.International).ToList();
        if (pgm.Count > 0)
        {
            var cfg = ConfigFor(pgm.Select(c => c.Label).ToList());
            buses.Add(new AudioBus("MAIN", cfg, BusRole.Programme, Monitor: true, "", "", ""));
            foreach (var c in pgm)
                if (cfg.Channels.Contains(c.Label))
                    assignments.Add(new BusAssignment(c.Index, "MAIN", c.Label));
        }

        // Accessibility: one mono bus per labelled service.
        foreach (var c in channels.Where(c => c.Kind is ChannelKind.Accessibility))
        {
            var name = c.Label;
            buses.Add(new AudioBus(name, SoundfieldConfig.Mono, BusRole.Accessibility, false, "", "",
                name == "HI" ? "Hearing Impaired" : "Visually Impaired"));
            assignments.Add(new BusAssignment(c.Index, name, "M"));
        }

        return new BusLayout(buses, assignments);
    }

    // Channel identity as a bus proposal. HI and VI-N channels get a mono bus
    // each; the remaining audio channels are grouped by their declared mix, or
    // by their source stream when no mix is declared. Bus names are the mix
    // labels, made unique with a number ("10.0 MOS 2").
    public static BusLayout AutoLayoutFromIdentity(MediaChannelIdentityResult identity)
    {
        var buses = new List<AudioBus>();
        var assigns = new List<BusAssignment>();
        if (identity == null || identity.Channels.Count == 0)
            return new BusLayout(buses, assigns);

        var names = new HashSet<string>(StringComparer.Ordinal);

        // Service channels first (per-channel identity is enough).
        foreach (var ch in identity.Channels)
        {
            var k = ch.Channel.Kind;
            if (k is ChannelKind.Data or ChannelKind.Subtitle) continue;
            // The Label pattern binds as (Label is "HI") or (Label is "VI-N"), so both labels are
            // matched only for accessibility channels.
            if (k == ChannelKind.Accessibility && ch.Channel.Label is "HI" or "VI-N")
            {
                var sn = Uniq(ch.Channel.Label);
                buses.Add(new AudioBus(sn, SoundfieldConfig.Mono, BusRole.Accessibility, false,
                    ch.Language, "", ch.Channel.Label == "HI" ? "Hearing Impaired" : "Visually Impaired", ch.Assumed));
                assigns.Add(new BusAssignment(ch.Number, sn, "M"));
            }
            // Other accessibility & unknown channels are grouped below.
        }

        // Programme: group by the declared mix, else by source stream.
        var groups = new List<(string Key, List<ChannelIdentity> Ch)>();
        foreach (var ch in identity.Channels)
        {
            var k = ch.Channel.Kind;
            if (k is ChannelKind.Data or ChannelKind.Subtitle) continue;
            // This must mirror the service-channel test above, or an HI or VI-N channel would get
            // a mono bus and also land in a programme group.
            if (k == ChannelKind.Accessibility && ch.Channel.Label is "HI" or "VI-N") continue;
            var key = ch.Mix.Length > 0 ? "mix:" + ch.Mix : "stream:" + ch.AudioStream;
            // The group lookup copies a tuple out of the list, but its Ch field is the same List
            // instance, so adding to it updates the stored group; Ch is null only when no group
            // matched.
            var g = groups.FirstOrDefault(x => x.Key == key);
            if (g.Ch == null) groups.Add((key, new List<ChannelIdentity> { ch }));
            else g.Ch.Add(ch);
        }

        foreach (var g in groups)
        {
            var ch = g.Ch;
            var first = ch[0];
            var busName = Uniq(first.Mix.Length > 0 ? first.Mix : "Stream " + (first.AudioStream + 1));
            // A single service-default tag in the group is enough to mark the whole bus as
            // assumed.
            var assumed = ch.Any(c => c.Assumed); // any service-default tag makes the bus a proposal
            var lang = ch.Select(c => c.Language).FirstOrDefault(l => l.Length > 0) ?? "";
            var recognised = ch.Where(c => c.Channel.Kind != ChannelKind.Unknown).ToList();

            // Mono tracks, or a group with no recognised labels, cannot be fitted to a standard
            // soundfield, so every channel goes into one user-defined bus.
            if (first.Mix == "Mono tracks" || recognised.Count == 0)
            {
                // One bus holding every channel. Name the bus channels by
                // label when that is unambiguous, else by source index.
                var byLabel = ch.All(c => !c.Channel.IsUncertain)
                    && ch.Select(c => c.Channel.Label).Distinct().Count() == ch.Count
                    && first.Mix != "Mono tracks";
                // Numbers are used when labels are uncertain or repeated, because a duplicate bus
                // channel name would make two sources collide.
                var labels = ch.Select(c => byLabel ? c.Channel.Label : c.Number.ToString()).ToArray();
                var cfgName = first.Mix == "Mono tracks" ? ch.Count + " mono tracks" : ch.Count + "-channel";
                buses.Add(new AudioBus(busName, SoundfieldConfig.User(cfgName, labels), BusRole.Custom, false, lang, "", "", assumed));
                for (int i = 0; i < ch.Count; i++)
                    assigns.Add(new BusAssignment(ch[i].Number, busName, labels[i]));
            }
            else
            {
                // Only recognised channels shape the config, so unknown channels in a mixed group
                // stay unrouted and are reported as such.
                var cfg = ConfigFor(recognised.Select(c => c.Channel.Label).ToList());
                buses.Add(new AudioBus(busName, cfg, RoleOf(first.Mix), false, lang, "", "", assumed));
                // Each label is taken at most once; a second channel with the same label is left
                // unrouted instead of colliding with the first.
                var taken = new HashSet<string>(StringComparer.Ordinal);
                foreach (var c in recognised)
                    if (cfg.Channels.Contains(c.Channel.Label) && taken.Add(c.Channel.Label))
                        assigns.Add(new BusAssignment(c.Number, busName, c.Channel.Label));
            }
        }

        // Order buses by their lowest source index.
        var firstOf = buses.ToDictionary(b => b.Name, b => assigns.Where(a => a.BusName == b.Name)
            .Select(a => a.SourceIndex).DefaultIfEmpty(int.MaxValue).Min());
        // This ordering has to happen before the monitor pick, because the pick takes the first
        // matching bus in the sorted list.
        buses = buses.OrderBy(b => firstOf[b.Name]).ToList();
        // Monitor pick: the first programme bus, else a fallback; only one.
        var monIdx = buses.FindIndex(b => b.Role == BusRole.Programme);
        // Stems and accessibility buses are the fallback; failing those, the first bus becomes the
        // monitor, so any non-empty layout ends up with exactly one monitor.
        if (monIdx < 0) monIdx = buses.FindIndex(b => b.Role is BusRole.Stem or BusRole.Accessibility);
        if (monIdx < 0 && buses.Count > 0) monIdx = 0;
        if (monIdx >= 0) buses[monIdx] = buses[monIdx] with { Monitor = true };

        // Names are shared across service and programme buses: a second "HI" becomes "HI 2", then
        // "HI 3".
        string Uniq(string n)
        {
            var s = n;
            int i = 2;
            // HashSet.Add returns false for a name already taken, and the loop keeps counting up
            // until a free name is found.
            while (!names.Add(s)) { s = n + " " + i; i++; }
            return s;
        }
        return new BusLayout(buses, assigns);
    }

    // Mix names are only labels, so the bus role is inferred from the words:
    // M&E/effects/music/dialog/stems are stems; audio description and SAP
    // are accessibility; everything else is programme.
    private static BusRole RoleOf(string mix)
    {
        var l = mix.ToLowerInvariant();
        // Stem words are checked before accessibility words, so a name that contains both is
        // classed as a stem.
        if (l.Contains("m&e") || l.Contains("efx") || l.Contains("effects")
            || l.Contains("international") || l.StartsWith("it ")
            || l.Contains("music") || l.Contains("speech") || l.Contains("dialog") || l.Contains("stem"))
            return BusRole.Stem;
        // "ad" is matched as a whole word or a leading word only, so names such as "headphones" do
        // not count as audio description.
        if (l.StartsWith("ad ") || l == "ad" || l.Contains("audio description") || l.Contains("descriptive") || l.Contains("sap"))
            return BusRole.Accessibility;
        return BusRole.Programme;
    }

    // ---- soundfield group judgment -------------------------------------

    // Pick the first standard output soundfield whose positions contain all
    // the present channel labels; otherwise declare a non-standard one.
    public static SoundfieldConfig ConfigFor(IReadOnlyList<string> present)
    {
        if (present == null || present.Count == 0) return SoundfieldConfig.Mono;
        var set = new HashSet<string>(present, StringComparer.Ordinal);
        // Candidates are tried from smallest to largest, so a stereo pair resolves to Stereo and
        // not to Five1.
        foreach (var cfg in new[]
            {
                SoundfieldConfig.Mono, SoundfieldConfig.Stereo, SoundfieldConfig.Five1,
                SoundfieldConfig.Six1, SoundfieldConfig.Seven1Ds, SoundfieldConfig.Seven1Sdds,
            })
            if (set.IsSubsetOf(cfg.Channels)) return cfg;
        // The count comes from the raw list, but the channel list is de-duplicated, so repeated
        // labels can make the name's number larger than the config's count.
        return SoundfieldConfig.User(present.Count + "-channel (non-standard)",
            present.Distinct(StringComparer.Ordinal).ToArray());
    }

    // ---- checking -------------------------------------------------------

    public static IReadOnlyList<RoutingFinding> Validate(
        BusLayout layout, IReadOnlyList<DcpChannel> channels)
    {
        var f = new List<RoutingFinding>();
        // A null channel list is allowed; the source-based checks are then skipped.
        if (layout == null) return f;

        var byName = new Dictionary<string, AudioBus>(StringComparer.Ordinal);
        foreach (var b in layout.Buses)
            if (!byName.TryAdd(b.Name, b))
                f.Add(new RoutingFinding(RoutingSeverity.Conflict, "bus.name.duplicate",
                    $"two buses are named {b.Name}; assignments to that name are ambiguous"));

        // Two sources into one bus channel is boolean assignment: one wins.
        foreach (var grp in layout.Assignments.GroupBy(a => (a.BusName, a.BusChannel)).Where(g => g.Count() > 1))
            f.Add(new RoutingFinding(RoutingSeverity.Conflict, "bus.channel.collision",
                $"bus {grp.Key.BusName} channel {grp.Key.BusChannel} has {grp.Count()} sources " +
                $"({string.Join(", ", grp.Select(a => a.SourceIndex))}); assignment is boolean, so one silently wins"));

        foreach (var a in layout.Assignments)
        {
            // Buses with duplicate names are still looked up by name; the first one with that name
            // is the one used.
            if (!byName.TryGetValue(a.BusName, out var bus))
                f.Add(new RoutingFinding(RoutingSeverity.Conflict, "bus.missing",
                    $"source {a.SourceIndex} is assigned to bus {a.BusName}, which does not exist"));
            else if (!bus.Config.Channels.Contains(a.BusChannel))
                f.Add(new RoutingFinding(RoutingSeverity.Conflict, "bus.channel.missing",
                    $"source {a.SourceIndex} is assigned to {a.BusName}.{a.BusChannel}, " +
                    $"which is not a channel of {bus.Config.Label}"));

            var src = channels?.FirstOrDefault(c => c.Index == a.SourceIndex);
            if (src == null) continue;
            if (src.Kind == ChannelKind.Accessibility
                && byName.TryGetValue(a.BusName, out var ab) && ab.Role == BusRole.Programme)
                f.Add(new RoutingFinding(RoutingSeverity.Warning, "accessibility.in.programme",
                    $"channel {src.Index} ({src.Label}) is accessibility content routed into " +
                    $"the program bus {a.BusName}; it is a separate deliverable and should not be folded into the program monitor"));
            // An uncertain channel inside a Custom bus is not reported, because those buses are
            // named by index for exactly that case.
            if (src.IsUncertain
                && !(byName.TryGetValue(a.BusName, out var ub) && ub.Role == BusRole.Custom))
                f.Add(new RoutingFinding(RoutingSeverity.Warning, "uncertain.routed",
                    $"channel {src.Index} is routed to {a.BusName}.{a.BusChannel} but the model cannot name it" +
                    (src.Candidates is { Count: > 0 } c ? $" (could be {string.Join(" or ", c)})" : "")));
            if (src.Kind is ChannelKind.Data or ChannelKind.Subtitle)
                f.Add(new RoutingFinding(RoutingSeverity.Warning, "nonaudio.routed",
                    $"channel {src.Index} ({src.Label}) is not audio and is routed to {a.BusName}.{a.BusChannel}"));
        }

        // Source feeding several busses: legitimate (bed vs stem) but worth knowing.
        foreach (var grp in layout.Assignments.GroupBy(a => a.SourceIndex)
                     .Where(g => g.Select(a => a.BusName).Distinct().Count() > 1))
            f.Add(new RoutingFinding(RoutingSeverity.Info, "source.multi.bus",
                $"source {grp.Key} feeds {grp.Select(a => a.BusName).Distinct().Count()} buses " +
                $"({string.Join(", ", grp.Select(a => a.BusName).Distinct())})"));

        foreach (var b in layout.Buses)
        {
            foreach (var bc in b.Config.Channels)
                if (!layout.Assignments.Any(a => a.BusName == b.Name && a.BusChannel == bc))
                    f.Add(new RoutingFinding(RoutingSeverity.Info, "bus.channel.silent",
                        $"{b.Name}.{bc} has no source and will be silent"));
        }
        if (channels != null)
            foreach (var c in channels)
            {
                if (!layout.Assignments.Any(a => a.SourceIndex == c.Index))
                    f.Add(new RoutingFinding(RoutingSeverity.Info, "source.unrouted",
                        $"channel {c.Index} ({c.Label}) is not routed to any bus"));
            }

        // Findings are ordered by descending severity enum value, which puts the most serious
        // first.
        return f.OrderByDescending(x => x.Severity).ToList();
    }

    public static string Describe(BusLayout layout)
    {
        if (layout == null || layout.Buses.Count == 0) return "(no buses)";
        return string.Join(" | ", layout.Buses.Select(b =>
        {
            // A bus channel counts as fed if at least one assignment names it, whatever the number
            // of sources.
            int fed = b.Config.Channels.Count(bc => layout.Assignments.Any(a => a.BusName == b.Name && a.BusChannel == bc));
            return $"{b.Name} {b.Config.Label}" + (b.Monitor ? " [monitor]" : "")
                 + (b.Assumed ? " [assumed]" : "") + $" {fed}/{b.Config.Count} fed";
        }));
    }
}
