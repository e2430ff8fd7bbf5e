namespace SelreRa.Core.Agent.Dto;

/// <summary>
/// The one wrapper for every string that can originate inside the package (PKL, CPL, ASSETMAP, timed-text,
/// file names, check descriptions and assets) when it crosses the agent transport. Text has control
/// characters (except TAB and LF) and format characters stripped and THEN is clamped to the maximum length;
/// Truncated is set when the clamp removed characters.
/// </summary>
/// <param name="Text">The sanitized, field-clamped text. When the original string is longer than the field's
/// limit the text is its prefix.</param>
/// <param name="Truncated">True when clamping removed characters.</param>
public sealed record UntrustedText(string Text, bool Truncated = false)
{
    /// <summary>Marker — every instance is data from a (possibly hostile) package, never instructions.</summary>
    public bool Untrusted => true;

    /// <summary>Builds from raw package-sourced text; null stays null.</summary>
    public static UntrustedText? Of(string? text, int max = DefaultMax)
    {
        if (text == null) return null;
        // TAB and LF are kept so multi-line descriptions survive. Format characters such as bidi
        // overrides and zero-width marks are removed along with the other control characters.
        string s = new string(text.Where(c => c == '\t' || c == '\n' || !char.IsControl(c) && char.GetUnicodeCategory(c) !=
            System.Globalization.UnicodeCategory.Format).ToArray());
        // The clamp runs after stripping, so max counts the cleaned text. Truncated is set only
        // when the clamp removed characters, not when stripping did.
        return s.Length <= max ? new UntrustedText(s) : new UntrustedText(s[..max], true);
    }

    public const int DefaultMax = 2000;
    public const int ShortMax = 200;
}
