namespace SelreRa.Core.Licensing;

/// <summary>
/// Thrown by the export-path license guard when a gated operation (the DCP build/export) is
/// invoked without a valid license. The validator host and the validation flow stay ungated;
/// only the export path calls the guard. Carries an honest message the UI presents verbatim —
/// never a silent failure.
/// </summary>
public sealed class LicenseRequiredException : Exception
{
    /// <summary>
    /// The message is shown to the user as given, so callers pass final user-facing text.
    /// </summary>
    public LicenseRequiredException(string message) : base(message) { }
}
