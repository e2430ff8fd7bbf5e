/*
 * Lists the wipe modes for comparing pictures; None, the zero default, comes first.
 */
namespace SelreRa.Core.Compare;

public enum WipeMode
{
    None,
    Vertical,
    Horizontal,
    Diagonal,
    Mix,
    Difference,
    Box,
    VenetianBlind,
    Checkerboard,
}
