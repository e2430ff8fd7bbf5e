namespace SelreRa.Agent;

/// <summary>
/// Refusal builders for playlist requests. Each refusal carries the same "index" code, with a
/// message meant to be read by the person.
/// </summary>
public static class PlaylistRefusals
{
    /// <summary>
    /// The load-over-edits refusal, worded as the room's own dialog.
    /// </summary>
    public const string UnsavedText =
        "The playlist in SelreRa DCP has changes the person has not saved; loading another would throw them away. Ask the person to save it (or save it with playlist_save), then try again.";

    /// <summary>
    /// Refusal for a playlist index outside the list.
    /// </summary>
    public static AgentRefusal Index(int index, int count) =>
        count == 0
            ? new AgentRefusal(
                "index",
                "The playlist is empty.",
                null)
            : new AgentRefusal(
                "index",
                $"index {index} is out of range; the playlist has {count} item(s), numbered 0 to {count - 1}.",
                null);
}

/// <summary>Bridge async job states as reported on the wire.</summary>
public enum AgentJobState
{
    /// <summary>
    /// These four names are the job states clients see. Renaming one changes what a poll reports.
    /// </summary>
    Running,
    Completed,
    Failed,
    Cancelled
}
