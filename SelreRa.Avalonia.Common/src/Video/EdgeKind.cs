namespace SelreRa.Avalonia.Common.Video;

/// <summary>One edge of the picture.</summary>
public enum EdgeKind { Top, Bottom, Left, Right }

/// <summary>How a measured edge stands against its reference.</summary>
public enum AidState { Pass, Warn, Fail }
