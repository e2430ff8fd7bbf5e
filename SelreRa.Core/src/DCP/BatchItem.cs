namespace SelreRa.Core.DCP;

/// <summary>
/// What a batch copy needs to know about one entry.
/// </summary>
public readonly record struct BatchItem(
    bool IsDcp,
    bool HasCurrentActivatableProxy);
