namespace SelreRa.Core.Timeline;

/// <summary>How a zoomed timeline keeps the playhead in view.</summary>
public enum FollowMode { Off, Page, Centre, Smooth }

/// <summary>Where the playhead lies against the visible span.</summary>
public enum PlayheadSide { InView, Before, After }
