/*
 * Sorts a file's relationships into having copies, recut only, or none yet.
 */
namespace SelreRa.Core.Library.Viz;

public enum RelationshipClass { HasCopies, RecutOnly, NoneYet }
