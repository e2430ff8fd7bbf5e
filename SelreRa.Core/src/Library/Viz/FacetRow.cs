namespace SelreRa.Core.Library.Viz;

/// <summary>Every fact a filter can select on about one file, flattened for LINQ.</summary>
public sealed record FacetRow(long FileId, string Format, string Resolution, string Size,
                              string Length, string Relationship, long Bytes);
