using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using AMedia = Avalonia.Media;
using Avalonia.Threading;
using SelreRa.Avalonia.Common.Player;
using SelreRa.Agent.Kernel;
using SelreRa.Agent.Kernel.Services;
using SelreRa.Agent.Kernel.Math;
using SelreRa.Agent.Kernel.Diagnostics;
using SelreRa.Core.Audio;
using System.Collections.Concurrent;
using ATextAlignment = Avalonia.Media.TextAlignment;
using SelreRa.Core.Audio.Events;
using SelreRa.Core.Audio.Projection;
using SelreRa.Core.Cadence;
using SelreRa.Core.Diagnostics;
using SelreRa.Core.Projection;
using SelreRa.Core.Runtime;
using SelreRa.Core.Services;

namespace SelreRa.Avalonia.Common.Shell;

public partial class MixerPanel : UserControl
{
    /// <summary>
    /// Where the mapping of audio channels to output buses comes from: set automatically, kept for
    /// the current file, or taken from a saved preset.
    /// </summary>
    public enum RoutingSource { Automatic, KeptForFile, Preset }
}
