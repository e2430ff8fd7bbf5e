namespace SelreRa.Core.Encoding;

/// <summary>Whether a finding blocks the output or only warns.</summary>
public enum EncodingIssueSeverity { Error, Warning }
