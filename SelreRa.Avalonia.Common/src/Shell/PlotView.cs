namespace SelreRa.Avalonia.Common.Shell;

/// <summary>The part of a match plot in view: A's span across, B's span up, in seconds.</summary>
public sealed record PlotView(double X0, double X1, double Y0, double Y1);
