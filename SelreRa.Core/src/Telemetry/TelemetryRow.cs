namespace SelreRa.Core.Telemetry;

/// <summary>One line of a telemetry card: a label, its reading, how the reading is shown, and an optional hint.</summary>
public sealed record TelemetryRow(
    string Label,
    string Value,
    TelemetryKind Kind = TelemetryKind.Text,
    TelemetryVariant Variant = TelemetryVariant.Neutral,
    string? Hint = null);

/// <summary>A titled card of telemetry rows.</summary>
public sealed record TelemetryGroup(
    string Title,
    IReadOnlyList<TelemetryRow> Rows);
