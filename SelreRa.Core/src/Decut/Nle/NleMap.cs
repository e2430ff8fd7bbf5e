/*
 * States how surely a dropped file is referenced, and how a path was matched.
 */
namespace SelreRa.Core.Decut.Nle;

public enum DecutDropStatus { NotReferenced, ReferencedPossibly, ReferencedDefinitely, ReferencedCopyRemains }

public enum DecutMatchLevel { ExactPath, RelativePath, PathSuffix, NameOnly, Missing }
