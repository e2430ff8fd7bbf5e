/*
 * Closed sets of choices a pool plot draws on, such as grouping, ordering, mark shape and
 * evidence; the enums share no state and need no call order.
 */
namespace SelreRa.Core.Library.Viz;

public enum FacetKind { Format, Resolution, Size, Length, Relationship }

public enum PlotOrder { ByFolder, ByName }

/// <summary>
/// Line and Ring share the values of Segment and HollowDot, so comparisons and switches cannot tell
/// each pair apart.
/// </summary>
public enum PlotMarkShape { Dot, HollowDot, Segment, Cross, Line = Segment, Ring = HollowDot }

public enum PlotEvidence { Sampled, Signatures, Aligner, Refuted }

public enum PoolBasis { Size, Files, Hours }

public enum PoolFormat { ProRes, H264, Hevc, OtherVideo, Audio, Other }

public enum PoolLens { Progress, Format, Copies, Risk }

public enum PoolRef { Referenced, NotReferenced }

/// <summary>
/// Ordered roughly by progress through reading, then the failure states.
/// </summary>
public enum PoolState { FoundNotRead, IdentityOnly, Fingerprinted, Unsupported, NoVisual, Unreadable, Offline }

public enum RailState { Waiting, Running, Done, Stopped }
