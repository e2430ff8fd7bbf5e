namespace SelreRa.Core.QC;

/// <summary>Which decoded frames are classified: every one, or at a throttled rate.</summary>
public enum SamplingMode
{
    EveryFrame,
    Throttled,
}
