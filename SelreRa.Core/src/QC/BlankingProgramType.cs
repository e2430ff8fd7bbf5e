namespace SelreRa.Core.QC;

/// <summary>The kind of programme whose blanking defaults are applied.</summary>
public enum BlankingProgramType
{
    BroadcastBalanced,
    MasterStrict,
    Upscale,
    Archival,
}
