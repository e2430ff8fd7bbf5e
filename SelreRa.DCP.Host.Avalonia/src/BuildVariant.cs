namespace SelreRa.DCP.Host.Avalonia;

public static class BuildVariant
{
  public static bool AgentControl => SelreRa.Avalonia.Common.BuildVariant.AgentControl;

  public static bool IsMarkedAgentBuild => SelreRa.Avalonia.Common.BuildVariant.IsMarkedAgentBuild;

  /// <summary>
  /// DeckLink has no switch of its own; it always follows AgentControl.
  /// </summary>
  public static bool DeckLink => AgentControl;

  public static string Name => SelreRa.Avalonia.Common.BuildVariant.Name;

  /// <summary>
  /// The feed the updater reads: the door sign decides the CATALOGUE,
  /// not the executable.
  /// </summary>
  public static string UpdateFeedUrl => IsMarkedAgentBuild
      ? "https://updates.example/downloads/latest-agent.json"
      : "https://updates.example/downloads/latest.json";
}
