/*
 * Shows a three-way follow mode as a button and steps it on each click. Setting Mode stores the
 * value and calls Show, which rewrites the label, the "on" class and the tooltip. A click moves
 * Off to Centre to Page and back to Off, then raises ModeChanged with the new mode. Setting Mode
 * from code repaints the button but raises no event.
 */
using System;
using Avalonia.Controls;
using SelreRa.Core.Timeline;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>The zoom strip's follow button: each click moves to the next mode (off, centre, page).</summary>
public sealed class FollowModeButton : Button
{
    private FollowMode _mode = FollowMode.Centre;

    /// <summary>
    /// Themes this subclass as a plain Button.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Button);

    public FollowMode Mode
    {
        get => _mode;
        set { _mode = value; Show(); }
    }

    public event Action<FollowMode>? ModeChanged;

    public FollowModeButton()
    {
        Show();
        Click += (_, _) =>
        {
            // Any mode not matched, Page included, wraps to Off. The setter repaints before
            // ModeChanged fires, so listeners already see the new label.
            Mode = _mode switch { FollowMode.Off => FollowMode.Centre, FollowMode.Centre => FollowMode.Page, _ => FollowMode.Off };
            ModeChanged?.Invoke(_mode);
        };
    }

    private void Show()
    {
        Content = _mode switch { FollowMode.Off => "Hold", FollowMode.Page => "Page", _ => "Follow" };
        Classes.Set("on", _mode != FollowMode.Off);
        ToolTip.SetTip(this, _mode switch
        {
            FollowMode.Off => "The zoom window holds still. Click to follow the playhead.",
            FollowMode.Page => "The zoom window turns a page when the playhead leaves it. Click to hold it still.",
            _ => "The zoom window keeps the playhead centred. Click to turn pages instead.",
        });
    }
}
