using System;
using System.Collections.Generic;
using System.Linq;
using SelreRa.Core.Audio;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>
/// The edits a strip's assignment flyout makes to a bus layout. A source holds at most one seat in each bus; a seat
/// holds one source. Each edit gives the new layout, or null when it changes nothing.
/// </summary>
public static class BusAssignmentEdits
{
    /// <summary>
    /// The seat <paramref name="channel"/> of <paramref name="bus"/> was toggled for <paramref name="source"/>;
    /// <paramref name="selected"/> are the bus's seats checked after the toggle. Checked: the source takes the seat
    /// (leaving its other seat in the bus, and the seat's old source leaving it). Unchecked: the source goes back to
    /// its own seat in the bus, the one named <paramref name="ownName"/>; null when that seat is not there or taken.
    /// </summary>
    public static BusLayout? Send(BusLayout layout, int source, string bus, IReadOnlyCollection<string> selected,
        string channel, string ownName)
    {
        var target = layout.Buses.FirstOrDefault(b => b.Name == bus);
        if (target is null || !target.Config.Channels.Contains(channel)) return null;
        bool Holds(BusAssignment a, string seat) =>
            string.Equals(a.BusName, bus, StringComparison.Ordinal) && string.Equals(a.BusChannel, seat, StringComparison.Ordinal);

        string seat = channel;
        if (!selected.Contains(channel))
        {
            if (string.Equals(ownName, channel, StringComparison.Ordinal) || !target.Config.Channels.Contains(ownName)) return null;
            if (layout.Assignments.Any(a => a.SourceIndex != source && Holds(a, ownName))) return null;
            seat = ownName;
        }
        var rest = layout.Assignments
            .Where(a => !(a.SourceIndex == source && string.Equals(a.BusName, bus, StringComparison.Ordinal)))
            .Where(a => !Holds(a, seat))
            .Append(new BusAssignment(source, bus, seat))
            .ToList();
        return rest.Count == layout.Assignments.Count && rest.All(layout.Assignments.Contains) ? null : layout with { Assignments = rest };
    }

    /// <summary>The source out of every bus; null when it was in none.</summary>
    public static BusLayout? Remove(BusLayout layout, int source)
    {
        if (!layout.Assignments.Any(a => a.SourceIndex == source)) return null;
        return layout with { Assignments = layout.Assignments.Where(a => a.SourceIndex != source).ToList() };
    }
}
