namespace SelreRa.Core.QC;

/// <summary>The stage a QC pass is in, as reported in <see cref="CheckProgress"/>.</summary>
public enum AnalysisPhase
{
    Pass1Classification,
    Qc1,
    Artifacts,
    Assembling,
    Complete,
}
