namespace SelreRa.Core.Scopes;

/// <summary>An 8-bit RGB triple.</summary>
public readonly record struct ScopeRgb(byte R, byte G, byte B);
