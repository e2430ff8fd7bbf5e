using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelreRa.Core.Decut;

/// <summary>
/// A span from Start to End holding the numbered stretches that fall in it; Mixed is set when they are not all of one kind.
/// </summary>
public sealed record StretchBin(double Start, double End, DecutStretchKind Kind, bool Mixed, IReadOnlyList<int> Numbers);

/// <summary>
/// One numbered stretch on the timeline diagram, a line joining (X0,Y0) to (X1,Y1).
/// </summary>
public sealed record ReorderPoint(int Number, DecutStretchKind Kind, double X0, double X1, double Y0, double Y1);
