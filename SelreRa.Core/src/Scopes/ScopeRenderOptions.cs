/*
 * Carries scope rendering settings as one immutable value with defaults.
 */
namespace SelreRa.Core.Scopes;

/// <summary>
/// Being a record, two option sets with equal values compare equal.
/// </summary>
public sealed record ScopeRenderOptions(
    ScopeCurve Curve = ScopeCurve.Log, double Gain = 1.0, double MinVisible = 0.1, bool Envelope = false);
