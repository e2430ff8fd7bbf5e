/*
 * Adds a public nested enumeration, RoutingSource, to the partial MixerPanel Avalonia user
 * control.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using AMedia = Avalonia.Media;
using Avalonia.Threading;
using SelreRa.Avalonia.Common.Player;
using SelreRa.Core.Audio;
using System.Collections.Concurrent;
using ATextAlignment = Avalonia.Media.TextAlignment;
using SelreRa.Core.Diagnostics;

namespace SelreRa.Avalonia.Common.Shell;

public partial class MixerPanel : UserControl
{
    /// <summary>
    /// Members take default int values in declaration order: Automatic is 0, KeptForFile is 1,
    /// Preset is 2.
    /// </summary>
    public enum RoutingSource { Automatic, KeptForFile, Preset }
}
