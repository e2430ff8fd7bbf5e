using System.Collections.Generic;

namespace SelreRa.Core.Library;

/// <summary>
/// The full conclusion on one source pair (A,B). <c>Rule</c> says how the conclusion
/// was reached; <c>EvidenceLevel</c> says how sure it is. <c>SameName</c> is reported alongside.
/// </summary>
public sealed record PairVerdict(
    long FileA,
    long FileB,
    string Kind,
    string Status,
    string EvidenceLevel,
    string Rule,
    int NShared,
    int NUsable,
    int NTight,
    int DMin,
    int DMedian,
    int DMax,
    int DSum,
    long DurationDeltaUs,
    long SizeDelta,
    bool? HeadEqual,
    bool? MidEqual,
    bool? TailEqual,
    bool SameName,
    IReadOnlyDictionary<int, int> SlotDistances);

/// <summary>
/// Instrumentation for the shared-slot retrieval pipeline: how many files and slots were involved,
/// how many hub samples were met, and how many distinct candidate pairs were surfaced and from which
/// source. <c>Candidates</c> vs <c>Files * (Files − 1) / 2</c> shows how much retrieval narrowed the search.
/// </summary>
public sealed record RetrievalStats(
    int Files,
    int Slots,
    int HubSamples,
    int Candidates,
    int FromVotes,
    int FromIdentity,
    int FromName,
    int Evaluated);
