using System;
using System.Threading;
using SelreRa.Core.Agent;

namespace SelreRa.Agent;

// The single authority the adapters consult per call (§17). Thread-safe:
// read by the DCP's main thread and the agent's target thread (§27).
public sealed class AgentTierState
{
    /// <summary>
    /// Held as an int so Volatile can read and write it from both threads without a lock.
    /// </summary>
    private int _tier;

    public AgentTierState(AgentTier initial = AgentTier.Off) => _tier = (int)initial;

    public AgentTier Current => (AgentTier)Volatile.Read(ref _tier);

    public void Set(AgentTier tier)
    {
        Volatile.Write(ref _tier, (int)tier);
        // Subscribers run on the thread that called Set; a throwing handler is swallowed so a tier
        // change always takes effect.
        Raise();
    }

    public event Action? Changed;

    private void Raise()
    {
        // One failing subscriber stops the later ones in the invocation list, but never the
        // caller.
        try { Changed?.Invoke(); } catch { }
    }

    // The pause flag (§28): set on the DCP's main actor, read per call on the
    // agent's executor. Every refusing reply names it (attributed to the
    // person at the Mac).
    private int _paused;

    /// <summary>
    /// Checked per call, separately from the tier, so pausing never loses the chosen tier.
    /// </summary>
    public bool Paused => Volatile.Read(ref _paused) == 1;

    public void SetPaused(bool paused)
    {
        Volatile.Write(ref _paused, paused ? 1 : 0);
        Raise();
    }

    public const string PausedText =
        "Agent Control is paused by the person at the Mac. Nothing can be done until they resume it in " +
        "SelreRa DCP.";

    /// <summary>
    /// Same wording as PausedText with the product's name in place of the DCP's.
    /// </summary>
    public static string PausedTextFor(string app) =>
        "Agent Control is paused by the person at the Mac. Nothing can be done until they resume it in " + app + ".";
}
