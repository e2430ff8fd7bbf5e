namespace SelreRa.Core.Prep;

/// <summary>
/// One branch's shortfall: how many frames were written against how many were
/// <see cref="Expected"/>. <see cref="Window"/> may be null when no single branch applies.
/// </summary>
public sealed record PrepJobBranch(int? Window, long Written, long Expected)
{
    /// <summary>
    /// Clamped at 0 so writing more frames than expected never yields a negative shortfall.
    /// </summary>
    public long Missing => Math.Max(0, Expected - Written);
}
