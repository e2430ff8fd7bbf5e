using System.Threading.Tasks;
using SelreRa.Core.DCP;

namespace SelreRa.Agent;

/// <summary>
/// What SelreRa was asked to do, and the task that writes its answer.
///
/// <paramref name="Effective"/> is the request after CPLs and audio tracks the
/// tool cannot read have been removed — the same object, and the same list,
/// that is held on the app's tab and recorded on the run, so reading it does
/// not add a second copy and cannot disagree with anything (DESIGN.md §30.1).
///
/// <paramref name="Completion"/> is the app's own report: the validation it ran,
/// or the one another caller already had running, awaited rather than joined.
/// Even when the app raises nothing it always returns, with a
/// <see cref="ValidationOutcomeKind.RequestSuperseded"/>,
/// <see cref="ValidationOutcomeKind.PackageUnavailable"/>,
/// <see cref="ValidationOutcomeKind.ManagedPrerequisitesMissing"/> or
/// <see cref="ValidationOutcomeKind.EngineFailed"/> outcome for what was in its
/// way. The caller establishes
/// which of them is ours by comparing <c>ValidationRun.Id</c> to
/// <c>ValidationRun.Id</c> and the identity fields to the request; it never
/// constructs an outcome itself.
/// </summary>
public sealed record AppRunStarted(
    ValidationRequest Effective,
    Task<ValidationOutcome> Completion);
