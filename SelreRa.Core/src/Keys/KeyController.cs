namespace SelreRa.Core.Keys;

/// <summary>What happened when a key binding was requested.</summary>
public enum BindOutcome
{
    /// <summary>
    /// Only Bound means the binding took effect.
    /// </summary>
    Bound,
    Reserved,
    Conflict,
    /// <summary>
    /// The requested chord starts with, or is the start of, an existing binding.
    /// </summary>
    ChordPrefixConflict,
}

/// <summary>
/// A key binding's context.
/// </summary>
public enum KeyContext
{
    /// <summary>Active everywhere no more specific context holds.</summary>
    Global,
    /// <summary>The moving-image viewer has focus.</summary>
    Viewer,
    /// <summary>The results list has focus.</summary>
    Results,
    /// <summary>A Playlist is the working set.</summary>
    Playlist,
}

/// <summary>
/// Keyboard modifiers as a flags set, free of UI key types so this stays
/// testable without the UI assembly.
/// </summary>
[Flags]
public enum KeyMods
{
    /// <summary>
    /// Powers of two so modifiers combine by bitwise or.
    /// </summary>
    None = 0,
    Shift = 1,
    Ctrl = 2,
    Alt = 4,
    Meta = 8,
}
