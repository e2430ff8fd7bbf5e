namespace SelreRa.Core.Decut;

/// <summary>
/// One directory entry of a Compound File: either a storage (a folder) or a stream.
/// Children are resolved lazily through the owning file.
/// </summary>
public sealed class CfbEntry
{
    internal CompoundFile Owner = null!;
    internal int Sid;
    public bool IsStorage;
    internal uint Start;
    internal long Size;
    public string Name = "";
    public byte[] Clsid = new byte[16];
    internal int Left = -1;
    internal int Right = -1;
    internal int Child = -1;

    private Dictionary<string, CfbEntry>? _kids;

    /// <summary>
    /// Computed once on first access and then cached. Later changes in the owner are not reflected.
    /// </summary>
    public IReadOnlyDictionary<string, CfbEntry> Children => _kids ??= Owner.ChildrenOf(this);

    /// <summary>
    /// Returns null both when the name is absent and when it names a stream, so callers cannot tell
    /// these cases apart.
    /// </summary>
    public CfbEntry? Storage(string name)
    {
        if (!Children.TryGetValue(name, out var entry) || !entry.IsStorage) return null;
        return entry;
    }

    /// <summary>
    /// Returns null for a storage with this name as well as for a missing entry.
    /// </summary>
    public CfbEntry? Stream(string name)
    {
        if (!Children.TryGetValue(name, out var entry) || entry.IsStorage) return null;
        return entry;
    }

    /// <summary>
    /// A storage has no data, so reading one gives an empty array instead of throwing.
    /// </summary>
    public byte[] Read()
        => IsStorage ? Array.Empty<byte>() : Owner.ReadStream(this);
}
