namespace SelreRa.Avalonia.Common.Video;

/// <summary>
/// One <b>edge margin</b>: how many pixels of the picture lie in that side's margin, the
/// <see cref="AidState"/> drawn for it, and whether it is drawn at all (<see cref="Visible"/>).
/// </summary>
public readonly record struct EdgeMark(int Margin, AidState State, bool Visible = true);
