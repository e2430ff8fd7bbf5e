namespace SelreRa.Avalonia.Common.Shell;

/// <summary>Where a pane is: in the main window, in a window of its own, or not shown.</summary>
public enum PanePlacement { Docked, Floating, Hidden }
