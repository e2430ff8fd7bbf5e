using System;
using System.Collections.Generic;

namespace SelreRa.Core.Library;

/// <summary>A pair of files in a group, with the outcome and evidence of comparing them.</summary>
public sealed record GroupPair(long FileA, long FileB, string Kind, string Status, string EvidenceLevel,
    string Rule, int NTight, int NUsable, bool? FullHashEqual);

/// <summary>One step at which two compared members were observed to differ.</summary>
public sealed record StepDifference(int Step, string Name, string This, string Other);

/// <summary>The result of comparing one member against another.</summary>
public sealed record Comparison(long OtherFileId, string OtherName, string Outcome,
    int DecidingStep, string DecidingName, IReadOnlyList<StepDifference> Differences, string Relationship);

/// <summary>The answer for one member: where the recommendation ranked it and what it was compared against.</summary>
public sealed record MemberExplanation(int V, string Name, int Rank, int Of, bool Recommended, bool Tie, bool Interchangeable,
    string Describes, IReadOnlyList<Comparison> Versus, int MoreVersus, IReadOnlyList<string> Flags, IReadOnlyList<string> NotExamined);
