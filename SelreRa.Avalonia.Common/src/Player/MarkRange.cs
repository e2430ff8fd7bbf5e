namespace SelreRa.Avalonia.Common.Player;

/// <summary>What happens to an export range when a mark changes. Pure, so the rule can be checked without a control.</summary>
public static class MarkRange
{
    /// <summary>Marking an In PAST the Out clears that Out rather than producing an inverted range; an In exactly on the Out
    /// keeps the Out. A negative frame clears the In.</summary>
    public static (long inFrame, long outFrame) SetIn(long currentOut, long frame) => frame < 0
        ? (-1, currentOut)
        : (frame, currentOut >= 0 && currentOut < frame ? -1 : currentOut);

    /// <summary>The mirror gesture: marking an Out BEFORE the In clears the In. A negative frame clears the Out.</summary>
    public static (long inFrame, long outFrame) SetOut(long currentIn, long frame) => frame < 0
        ? (currentIn, -1)
        : (currentIn >= 0 && currentIn > frame ? -1 : currentIn, frame);
}
