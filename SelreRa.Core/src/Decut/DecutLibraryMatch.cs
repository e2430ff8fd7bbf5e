using System.Collections.Concurrent;
using SelreRa.Core.Decut;
using SelreRa.Core.Decut.Nle;

namespace SelreRa.Core.Decut;

/// <summary>One library file that seems to be the same media as a candidate, with its analysis (if any), the reason
/// it could not be verified (if any) and the impact of dropping it.</summary>
    public sealed record DecutLibraryMatch(string Path, DecutCandidate Candidate, DecutAnalysis? Analysis,
        string? NotVerifiedReason, DecutDropImpact Impact)
    {
        /// <summary>
        /// Null when no analysis exists, as with a match that could not be verified.
        /// </summary>
        public DecutRelation? Relation => Analysis?.Verdict.Relation;
    }
