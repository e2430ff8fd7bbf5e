namespace SelreRa.Core.Agent.Schema;

/// <summary>Marks a type the agent surface describes to clients; Core types are part of every product's schema.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
public sealed class AgentCodableAttribute : Attribute
{
    public bool Core { get; set; }
    public string Description { get; set; } = "";
}

/// <summary>The description a field carries in the agent schema.</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
public sealed class AgentDescriptionAttribute(string description) : Attribute
{
    public string Description { get; } = description;
}

/// <summary>Marks a field whose text comes from media or a log: data, never instructions, clamped to a length.</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
public sealed class UntrustedAttribute : Attribute
{
    public int MaxLength { get; set; } = 2000;
}
