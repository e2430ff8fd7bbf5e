namespace SelreRa.Core.Audio;

/// <summary>
/// How a stream's descriptor assigned its channels.
/// </summary>
public enum DcpChannelAssignment
{
    /// <summary>
    /// Unreported means the descriptor gave no assignment, not that one was invalid.
    /// </summary>
    Unreported,
    Cfg1_51,
    Cfg2_61,
    Cfg3_71_Sdds,
    Cfg4_Wtf,
    Cfg5_71_Ds,
    Cfg6_Mca,
}
