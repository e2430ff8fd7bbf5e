using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>
/// The strip under the lane compare row.
/// </summary>
public partial class TransportBar : UserControl
{
    /// <summary>How a mark moves the playhead.</summary>
    public enum MarkGesture { Set, GoTo, Clear }

    /// <summary>
    /// One of this session's notes for the marker ribbon — frame on the shared source
    /// clock (OutFrame set = a range, Brief = the tooltip's second line).
    /// </summary>
    public readonly record struct NoteMarker(
        long Frame,
        int Severity,
        string Label,
        long? OutFrame = null,
        string? Brief = null);

    /// <summary>
    /// What one Tab/Enter/Escape on the timecode box resolves to.
    /// </summary>
    public enum TimecodeKey { NotMine, Handled, Commit, Cancel }
}
