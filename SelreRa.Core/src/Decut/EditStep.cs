namespace SelreRa.Core.Decut;

/// <summary>
/// Represents a single edit operation in the alignment script
/// between two video sequences.
/// </summary>
/// <param name="Op">The operation type.</param>
/// <param name="AIdx">Position in sequence A (source frames).</param>
/// <param name="BIdx">Position in sequence B (target frames).</param>
/// <param name="Length">Length of the operation in frames.</param>
public sealed record EditStep(EditOp Op, int AIdx, int BIdx, int Length);
