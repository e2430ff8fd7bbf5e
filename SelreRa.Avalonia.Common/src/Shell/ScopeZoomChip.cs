using Avalonia.Controls;
using Avalonia.Layout;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>The chip that says a scope is zoomed, and by how much; hidden at full scale.</summary>
public sealed class ScopeZoomChip : Border
{
    private readonly TextBlock _text = new() { VerticalAlignment = VerticalAlignment.Center };

    public ScopeZoomChip()
    {
        Classes.Add("statustag");
        Child = _text;
        IsVisible = false;
        ToolTip.SetTip(this, "The scope is zoomed. Double-click it to see the full scale.");
    }

    public void SetZoom(bool zoomed, double factor)
    {
        IsVisible = zoomed;
        _text.Text = $"ZOOM {factor:0.#}×";
    }
}
