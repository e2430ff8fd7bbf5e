namespace SelreRa.Core.Telemetry;

/// <summary>How a telemetry row's reading is shown.</summary>
public enum TelemetryKind { Text, Number, Flag, Timecode, Button, Continuation, ContinuationMono, Normal = Text, Action = Button, Mono = Timecode }

/// <summary>The tone a telemetry row's reading is shown in.</summary>
public enum TelemetryVariant { Neutral, Good, Warn, Bad, Accent, Normal = Neutral, Ok = Good, Error = Bad }
