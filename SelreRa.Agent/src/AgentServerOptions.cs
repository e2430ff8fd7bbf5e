using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using SelreRa.Core.DCP;
using SelreRa.Core.IO;

namespace SelreRa.Agent;

/// <summary>
/// Everything the agent host needs from the GUI that embeds it, kept as data.
/// </summary>
public sealed class AgentServerOptions
{
    private string? _productName;

    /// <summary>
    /// Assembly whose embedded resources the agent may use. Optional.
    /// </summary>
    public Assembly? ResourceAssembly { get; init; }

    /// <summary>Resolves the validation engine and the path of its executable.</summary>
    public Func<CancellationToken, Task<(ValidationEngine Engine, string? ExecutablePath)>>? EngineResolver { get; init; }

    /// <summary>Product name reported to the client; defaults to <see cref="Product.DisplayName"/>.</summary>
    public string? ProductName
    {
        // Falls back to the product's display name on every read, so a later Product is honoured
        // when no name is set.
        get => _productName ?? Product.DisplayName;
        init => _productName = value;
    }

    /// <summary>
    /// Live link to the shared GUI's session. Defaults to a detached bridge.
    /// </summary>
    public IAppBridge Bridge { get; init; } = new DetachedAppBridge(null);

    /// <summary>
    /// The operator's authorization tier. Starts at <see cref="AgentTier.Off"/>.
    /// </summary>
    public AgentTierState Tier { get; init; } = new(AgentTier.Off);

    /// <summary>
    /// Persistent, append-only journal of everything the agent did. Defaults to
    /// <see cref="AgentAuditLog.DefaultDirectory"/>; a host can redirect it.
    /// </summary>
    public AgentAuditLog Audit { get; init; } = new(AgentAuditLog.DefaultDirectory());

    /// <summary>
    /// Where the agent may READ its input package folders.
    /// </summary>
    public ReadRootPolicy ReadRoots { get; init; } = new(
        roots: null,
        excluded: null,
        app: "SelreRa DCP",
        folderWord: "package folder",
        notFoundText: "DCP folder not found: ");

    /// <summary>
    /// Where the agent may WRITE the output of the runs it starts.
    /// </summary>
    public OutputPathPolicy Output { get; init; } = new(null, true, null, null);

    /// <summary>
    /// Which automation product this server instance hosts. Defaults to the
    /// DCP product.
    /// </summary>
    public AgentProduct Product { get; init; } = AgentProducts.Dcp;
}
