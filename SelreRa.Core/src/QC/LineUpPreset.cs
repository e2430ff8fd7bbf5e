namespace SelreRa.Core.QC;

/// <summary>The line-up (bars and tone leader) rules a file is checked against.</summary>
public enum LineUpPreset
{
    None,
    Uktv,
}
