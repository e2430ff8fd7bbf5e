/*
 * Holds the verdict sets for comparing two files overall, by audio band and by picture.
 */
namespace SelreRa.Core.Decut;

public enum DecutRelation { Same, Related, Different, CannotTell }

public enum AudioBandKind { Match, Differ, Silent }

public enum AudioState { Unavailable, Agree, Mixed, Differ, Silent }

public enum PictureAgreement { Identical, Close, Loose }
