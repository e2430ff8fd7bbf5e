namespace SelreRa.Core.QC;

/// <summary>
/// How serious a QC finding is. Values rise with severity, so the numerically largest is the worst.
/// </summary>
public enum QcSeverity
{
    Ok,
    Info,
    Warning,
    Error,
    Fail,
    Critical,
}
