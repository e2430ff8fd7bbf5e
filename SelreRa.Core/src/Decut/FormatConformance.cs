/*
 * Names how a conformed match was found, its lineage, and its framing.
 */
namespace SelreRa.Core.Decut;

public enum ConformFound { Fingerprint, Picture }

public enum ConformLineage { Unknown, Continues, CutOff }

public enum ConformFraming { Full, OneToOne, Fit, Fill }
