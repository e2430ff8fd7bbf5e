using System;
using System.Collections.Generic;
using System.Linq;

namespace SelreRa.Core.Timeline;

public static class LaneLayout
{
  public const double ConnectorDefault = 24;
  public const double ConnectorCeiling = 160;
  public const double ConnectorLaneMin = 36;

  /// <summary>How many rows the split row has: 0 when not split, the decoded count when above one, else the expected one.</summary>
  public static int WaveformRows(bool split, int knownChannels, int expectedChannels)
    => !split ? 0 : knownChannels > 1 ? knownChannels : expectedChannels;

  /// <summary>The waveform's height: the base, or enough for every row when there is more than one.</summary>
  public static double WaveformHeight(double baseHeight, int rows, double rowHeight)
    => rows <= 1 ? baseHeight : Math.Max(baseHeight, rows * rowHeight);

  /// <summary>The lowest height the eye allows: rows times the current height, or the floor.</summary>
  public static double WaveformMin(int rows, double rowHeight, double floor = 24)
    => rows <= 1 ? floor : rows * rowHeight;

  /// <summary>One resize step on the shown lanes together: heights, clamped.</summary>
  /// <param name="lanes">Each shown lane's height and its least.</param>
  /// <param name="delta">Pixels to move the divider by; negative takes height back, never below each lane's least.</param>
  public static double[] Resize(IReadOnlyList<(double Height, double Min)> lanes, double delta)
  {
    // Returns a copy, so the caller's list is never changed, even when the size stays the same.
    var heights = lanes.Select(l => l.Height).ToArray();
    // Empty lanes or a change of almost zero (below 1e-9) return the heights unchanged.
    if (lanes.Count == 0 || Math.Abs(delta) < 1e-9) return heights;

    if (delta > 0)
    {
      double total = lanes.Sum(l => l.Height);
      if (total <= 0) return heights;
      // Growth is shared in proportion to height: lanes of 100 and 300 given +40 become 110 and
      // 330.
      for (int i = 0; i < heights.Length; i++)
        heights[i] = lanes[i].Height + delta * lanes[i].Height / total;
    }
    else
    {
      // Shrinking takes only from the room above each lane's minimum, in proportion to that room,
      // so no lane goes below its minimum. Once the room is used up, further shrinking does
      // nothing.
      double room = lanes.Sum(l => Math.Max(0, l.Height - l.Min));
      double give = Math.Min(-delta, room);
      // The negated test also stops on NaN room.
      if (!(room > 0)) return heights;
      for (int i = 0; i < heights.Length; i++)
        heights[i] = lanes[i].Height - give * Math.Max(0, lanes[i].Height - lanes[i].Min) / room;
    }
    return heights;
  }

  /// <summary>The connector width, held inside what the column can hold.</summary>
  /// <param name="available">The column's width.</param>
  /// <param name="wanted">A width, or infinity to mean the ceiling.</param>
  /// <param name="laneMin">The narrowest each of the two lanes beside it is.</param>
  /// <param name="min">The narrowest the connector is.</param>
  /// <param name="max">The widest the connector is.</param>
  public static double Connector(double available, double wanted, double laneMin = ConnectorLaneMin,
                                 double min = ConnectorDefault, double max = ConnectorCeiling)
  {
    // Leaves each of the two side lanes at least laneMin: a 300-wide column allows up to 228
    // before the 160 ceiling applies.
    double roomMax = Math.Min(max, available - 2 * laneMin);
    // A column too narrow for even the minimum, or NaN input, falls back to the minimum instead of
    // clamping with max below min, which would throw.
    if (double.IsNaN(roomMax) || roomMax <= min || double.IsNaN(wanted)) return min;
    return Math.Clamp(wanted, min, roomMax);
  }

  /// <summary>The widest the connector can be in this column: as wide as the spare allows.</summary>
  public static double ConnectorMax(double available, double laneMin = ConnectorLaneMin,
                                    double min = ConnectorDefault, double max = ConnectorCeiling)
    => Connector(available, double.PositiveInfinity, laneMin, min, max);

  /// <summary>
  /// The width a drag of the connector asks for: the width it showed at when the drag began, widened by
  /// the edge's travel on both sides, held inside what the column can hold.
  /// </summary>
  public static double ConnectorDrag(double available, double shown, double edgeTravel,
                                     double laneMin = ConnectorLaneMin, double min = ConnectorDefault,
                                     double max = ConnectorCeiling)
    => Connector(available, shown + 2 * edgeTravel, laneMin, min, max);
}
