using Avalonia.Controls;

namespace SelreRa.Avalonia.Common;

/// <summary>One control of a form sheet.</summary>
public sealed class FormField
{
    public string Key = "";
    public string Label = "";
    public FormFieldKind Kind;
    public IReadOnlyList<string> Choices = Array.Empty<string>();
    public string Value = "";
    public bool Required;
    /// <summary>Shown dim above an empty text input: "what to type" the caption cannot carry.</summary>
    public string Watermark;
    /// <summary>The nominal frame rate a <see cref="FormFieldKind.Timecode"/> field is entered at.</summary>
    public int TimecodeFps;
    /// <summary>The largest timecode a <see cref="FormFieldKind.Timecode"/> field will take, in frames.</summary>
    public long TimecodeMax;
    /// <summary>The timecode shown when <see cref="Value"/> cannot be read as one.</summary>
    public long TimecodeFallback;
    /// <summary>The group title a <see cref="FormFieldKind.Group"/> welt draws; the fields after it, down to the next group, are its own.</summary>
    public string Group = "";
    /// <summary>The body box's floor in pixels when <see cref="Kind"/> is <see cref="FormFieldKind.Body"/>.</summary>
    public double MinHeight = 80;
    /// <summary>Explanation under the control.</summary>
    public string Hint;
}

/// <summary>
/// One form open at a time, and the handles the per-job code uses to read and edit
/// its controls.
/// </summary>
public sealed class FormSheetState
{
    /// <summary>
    /// Each dictionary is keyed by FormField.Key and filled by the view, so a key reaches only the
    /// maps the view registered it in.
    /// </summary>
    internal readonly Dictionary<string, Func<string>> Getters = new();
    internal readonly Dictionary<string, Action<string>> Setters = new();
    internal readonly Dictionary<string, Control> Controls = new();
    internal readonly Dictionary<string, Control[]> Rows = new();
    internal Action<string>? PrimaryTextSetter;

    /// <summary>
    /// An unknown key reads as blank rather than throwing, so per-job code cannot tell a missing
    /// field from an empty one.
    /// </summary>
    public string Get(string key) => Getters.TryGetValue(key, out var g) ? g() : "";

    /// <summary>
    /// Writes to a key with no setter are dropped without notice, like the enable and visibility
    /// calls below.
    /// </summary>
    public void Set(string key, string value)
    {
        if (Setters.TryGetValue(key, out var s))
            s(value);
    }

    public void SetEnabled(string key, bool enabled)
    {
        if (Controls.TryGetValue(key, out var c))
            c.IsEnabled = enabled;
    }

    /// <summary>
    /// A key can own several row controls, such as a caption and its input, and every one of them
    /// is shown or hidden together.
    /// </summary>
    public void SetVisible(string key, bool visible)
    {
        if (Rows.TryGetValue(key, out var rows))
            foreach (var r in rows)
                r.IsVisible = visible;
    }

    /// <summary>Writes the text control the view designates as the job's primary text.</summary>
    public void SetPrimaryText(string text)
    {
        // Does nothing when the view has designated no primary text control.
        PrimaryTextSetter?.Invoke(text);
    }
}
