namespace SelreRa.Core.DCP;

/// <summary>
/// Text is one piece of a package filename; FieldName and Tip are null for pieces outside any named
/// field.
/// </summary>
public sealed record IsdcfNameSegment(string Text, IsdcfSegmentKind Kind,
    string? FieldName = null, string? Tip = null)
{
    /// <summary>
    /// The name-field slot of this segment's field name.
    /// </summary>
    public int Slot => IsdcfNameSegments.SlotOf(FieldName);
}
