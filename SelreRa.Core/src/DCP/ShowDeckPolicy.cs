namespace SelreRa.Core.DCP;

/// <summary>
/// What an operator may do while a programme is on air.
///
/// <list type="bullet">
/// <item>Starting a show is refused while proxies are being created.</item>
/// <item>Creating proxies is refused during a show, and while proxies are
///       already being created.</item>
/// <item>During a show, everything that changes the open package, its
///       composition, OV or KDMs, the validation, the proxy library, the
///       playback settings or the playlist is refused, as are exporting the
///       review copy, test signals, the Viewer's transport and turning the
///       producer monitor off.</item>
/// <item>Everything else, such as the playlist transport and stopping the
///       show, stays allowed.</item>
/// </list>
/// </summary>
public static class ShowDeckPolicy
{
    /// <summary>Why an action is refused, or <c>null</c> when it may proceed.</summary>
    public static string? Refusal(DeckAction action, DeckState state)
    {
        // StartShow is judged only on work in flight, since refusing it is not about a show being
        // on air.
        if (action == DeckAction.StartShow)
        {
            if (state.BatchRunning)
                return "Proxies are being created — wait for the batch to finish, or cancel it, " +
                       "before starting the show.";
            if (state.GeneratingProxy)
                return "A proxy is being generated — wait for it to finish, or cancel it, " +
                       "before starting the show.";
            return null;
        }

        // Proxy work is refused on air first, then only one job at a time, checked as a batch
        // before a single proxy.
        if (action is DeckAction.ProxyBatch or DeckAction.GenerateProxy)
        {
            if (state.ShowOwnsDeck)
                return "A show is on air — proxies can be made after the show.";
            if (state.BatchRunning)
                return "Proxies are already being created — wait for the batch to finish.";
            if (state.GeneratingProxy)
                return "A proxy is already being generated — wait for it to finish.";
            return null;
        }

        // Off air, every remaining action is allowed.
        if (!state.ShowOwnsDeck)
            return null;

        // Actions not listed, such as PlaylistTransport, StopPlaylist, UseAsPlaylist and
        // CaptureConsole, stay allowed on air.
        return action switch
        {
            DeckAction.CloseDcp => "A show is on air — stop the show before closing the DCP.",
            DeckAction.OpenPackage => "A show is on air — stop the show before opening another DCP.",
            DeckAction.ViewerTransport => "A show is on air — the Viewer's transport is locked. " +
                                          "Use the Playlist transport.",
            DeckAction.LoopMode => "A show is on air — the clip loop cannot change during a show.",
            DeckAction.EngineMode => "A show is on air — Direct or Proxy is chosen per item by the show.",
            DeckAction.PlaybackSetting => "A show is on air — the new setting takes effect after the show.",
            DeckAction.TestSignal => "A show is on air — stop the show before showing a test signal.",
            DeckAction.ChangeComposition => "A show is on air — stop the show before choosing another " +
                                            "composition (CPL).",
            DeckAction.LocateOv => "A show is on air — stop the show before changing the OV.",
            DeckAction.LoadKdm => "A show is on air — load KDMs before the show, or after it.",
            DeckAction.ReleaseKdm => "A show is on air — KDMs cannot be released or reset during a show.",
            DeckAction.RunValidation => "A show is on air — run validation after the show.",
            DeckAction.ProxyLibraryChange => "A show is on air — the proxy library cannot change during a show.",
            DeckAction.ExportReview => "A show is on air — export the review copy after the show.",
            DeckAction.ProducerMonitorOff => "A show is on air — the producer monitor stays on until the show stops.",
            DeckAction.LoadPlaylist => "Stop the show before loading a different playlist.",
            DeckAction.ClearPlaylist => "Stop the show before clearing the playlist.",
            DeckAction.EditPlaylist => "A show is on air — the playlist can be changed after the show.",
            _ => null
        };
    }

    /// <summary>True when the action may proceed.</summary>
    public static bool Allows(DeckAction action, DeckState state) => Refusal(action, state) == null;
}
