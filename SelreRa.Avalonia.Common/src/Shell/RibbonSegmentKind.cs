namespace SelreRa.Avalonia.Common.Shell;

/// <summary>One step of a ribbon's outline: where a figure starts, a straight line, or a cubic curve.</summary>
public enum RibbonSegmentKind { Start, Line, Cubic }
