namespace SelreRa.Core.Review;

/// <summary>A reviewer's decision on one finding. Unreviewed carries no decision.</summary>
public enum FindingStatus { Unreviewed, Confirmed, Waived, FalsePositive, NotReviewed = Unreviewed, Open = Unreviewed }

public enum NoteStatus { Open, Fixed, WontFix }

public enum NoteCategory { Picture, Sound, Subtitle, Sync, Other }

/// <summary>Ordered from least to most serious.</summary>
public enum NoteSeverity { FYI, Minor, Major, Critical }

/// <summary>The team's position on a package. None is no position, or a cleared one.</summary>
public enum ReviewerDisposition { None, Pass, PassWithExceptions, Fail, NeedsRework }

public enum VerdictReason { None, Picture, Sound, Subtitles, Sync, WrongVersion, Content, Other }

public enum SignOffMeaning { Reviewed, ApprovedForDelivery, ApprovedWithExceptions, Rejected }

public enum SignOffStatus { NotSigned, Signed, Intact, Changed, OutOfDate = Changed }

/// <summary>
/// How a package found its review: its own, a fresh one, or one filed under the same ids with
/// another title, which the operator is asked about.
/// </summary>
public enum ReviewLookupKind { Found, New, TitleMismatch, TitleChoice = TitleMismatch }
