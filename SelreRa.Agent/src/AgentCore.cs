namespace SelreRa.Agent;

/// <summary>
/// Off has value zero, so a default-initialised tier means no access.
/// </summary>
public enum AgentTier { Off, Read, Operate, Full } // order is the enforcement order

/// <summary>
/// Starts at one, leaving zero free as a not-set value.
/// </summary>
public enum ToolTier { Read = 1, Compose = 2, Destructive = 3, OnAir = 4 }
