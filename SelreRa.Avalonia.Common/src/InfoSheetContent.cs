using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace SelreRa.Avalonia.Common;

/// <summary>
/// Structured content for an info sheet — a title, an optional heading, an optional labeled
/// table, and optional buttons (with per-button tooltips and the close label). Each platform
/// renders this its own way — either way the same facts, so the views agree on what each
/// button means.
/// </summary>
public sealed class InfoSheetContent
{
    public string Title = "";
    public string Heading = "";
    /// <summary>
    /// Message has no initializer, so it stays null unless the caller sets it.
    /// </summary>
    public string Message;
    public string? Preformatted;
    // Plain rows first, then a distinct LABELED SECTION (the only place a grouped table
    // appears, rendered as a tinted sub-box).
    public List<(string, List<(string, string)>)> Table = new();
    public bool ButtonsClose;
    public List<(string, Action)> Buttons = new();
    public Dictionary<string, string> ButtonTips = new();
    /// <summary>
    /// Primary is an index into Buttons, or null when no button is marked primary.
    /// </summary>
    public int? Primary;
    public string? CheckBoxLabel;
    public bool CheckBoxChecked;
    public Action<bool>? CheckBoxChanged;
    public string CloseLabel = "Close";
    /// <summary>
    /// The default width of 560 matches the FormSheet window width.
    /// </summary>
    public double Width = 560;
    public double? Height;
}
