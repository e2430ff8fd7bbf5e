/*
 * Immutable record pairing a picture path with its DecutProbe, a key, an in-project flag and a
 * rank, set through the constructor and read back positionally through Deconstruct.
 */
namespace SelreRa.Core.Decut;

public sealed record PictureSource
{
    public PictureSource(string Path, DecutProbe Probe, string Key, bool InProject, int Rank)
    {
        this.Path = Path;
        this.Probe = Probe;
        this.Key = Key;
        this.InProject = InProject;
        this.Rank = Rank;
    }

    public string Path { get; init; }

    public DecutProbe Probe { get; init; }

    public string Key { get; init; }

    public bool InProject { get; init; }

    public int Rank { get; init; }

    /// <summary>
    /// Output order matches the constructor, so deconstructing a source yields the values passed
    /// in.
    /// </summary>
    public void Deconstruct(out string Path, out DecutProbe Probe, out string Key, out bool InProject, out int Rank)
    {
        Path = this.Path;
        Probe = this.Probe;
        Key = this.Key;
        InProject = this.InProject;
        Rank = this.Rank;
    }
}
