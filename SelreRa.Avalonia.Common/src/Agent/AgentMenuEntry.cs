namespace SelreRa.Avalonia.Common.Agent;

/// <summary>One item of the agent's menu: a command, a check or radio item, or a separator.</summary>
public sealed record AgentMenuEntry(
    string Header,
    System.Action? Click = null,
    System.Func<bool>? Enabled = null,
    System.Func<bool>? Checked = null,
    bool IsRadio = false,
    bool IsSeparator = false);
