namespace SelreRa.Core.QC;

/// <summary>Why an analyzer group did or did not contribute to a run.</summary>
public enum GroupRunState
{
    Ran,
    NotRunYet,
    Off,
    DeepOff,
    NoModel,
    Inert,
    Failed,
}
