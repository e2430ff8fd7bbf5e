using SelreRa.Core.Agent;

namespace SelreRa.Agent;

/// <summary>
/// Tiers compare as integers: Allows treats Off as 0, Read 1, Operate 2 and the top tier 3, so the
/// enum order is part of the rule.
/// </summary>
public static class AgentTierPolicy
{
    // Launch strips anything that is not Read (CWE-441: an instruction planted
    // on disk in the settings file must not be able to turn the agent on).
    public static AgentTier AtLaunch(string? stored) =>
        System.Enum.TryParse<AgentTier>(stored, ignoreCase: true, out var t) && t == AgentTier.Read
            ? AgentTier.Read
            : AgentTier.Off;

    // Persist rule: only Read is remembered; every other tier is stored as Off.
    public static AgentTier Persistable(AgentTier chosen) =>
        chosen == AgentTier.Read ? AgentTier.Read : AgentTier.Off;

    // Dispatch consults the Tool Reference's tier to refuse what the tier does not allow.
    public static bool Allows(AgentTier tier, ToolTier needs) => needs switch
    {
        ToolTier.Read => (int)tier >= 1,
        ToolTier.Compose => (int)tier >= 2,
        ToolTier.Destructive or ToolTier.OnAir => (int)tier >= 3,
        _ => false,
    };

    // The graded refusal (attributed): names the needed tier and says the
    // person at the Mac must raise it, naming the app so the agent relays the
    // right thing.
    public static string RefusalText(AgentTier tier, ToolTier needs, string app = "SelreRa DCP") =>
        tier == AgentTier.Off
            ? $"Agent Control is off. Only the person at the Mac can turn it on, in {app}."
            : $"This needs the {(needs == ToolTier.Compose ? nameof(AgentTier.Operate) : needs.ToString())} tier; Agent Control is at {tier}. Only the person at the Mac can raise it, in {app}.";
}
