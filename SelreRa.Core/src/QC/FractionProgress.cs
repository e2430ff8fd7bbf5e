namespace SelreRa.Core.QC;

/// <summary>
/// Progress of a long step as a fraction from 0 to 1, handed straight to a callback on the
/// reporting thread (unlike <see cref="Progress{T}"/>, which posts to a captured context).
/// </summary>
public sealed class FractionProgress : IProgress<double>
{
    private readonly Action<double> _report;

    public FractionProgress(Action<double> report) { _report = report; }

    public void Report(double value) => _report(Math.Clamp(value, 0.0, 1.0));
}
