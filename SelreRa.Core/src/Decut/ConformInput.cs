namespace SelreRa.Core.Decut;

/// <summary>Everything store-first conform needs, carried <i>together</i> per
/// input: the file, its probed rate, and its three fingerprints the instant the
/// decoder had it loaded. Keeping them as one value means the plan each cable is
/// measured from can never drift away from the frames it was sampled off.</summary>
/// <param name="Path">The source file; fingerprinted live only when not
/// <paramref name="InProject"/>.</param>
/// <param name="Fps">Its probed frame rate.</param>
/// <param name="Video">Its gray 9×8 luma frames.</param>
/// <param name="Fine">Its gray 32×32 luma frames, for the verdict.</param>
/// <param name="Audio">Its interleaved-stereo audio, fed whole (the wanted lag is
/// <c>≤ 0</c>, whole-source length is what keeps a negative cut from going
/// silent).</param>
/// <param name="InProject">Its frames were handed in from a loaded project, so
/// fingerprinting it again would trust nothing we didn't just measure.</param>
/// <param name="Rank">Its place in the caller's input order, so the plan's
/// <i>longest source = reference</i> choice stays reproducible.</param>
public sealed record ConformInput(
    string Path, double Fps, ulong[] Video, ulong[] Fine, uint[] Audio,
    bool InProject = false, int Rank = 0)
{
    /// <summary>Its frames pre-<see cref="DecutFramePost.HardCut">hard-cut</see>
    /// per framing, so a whole-gate package cut (<see cref="DecutBlend.Package"/>)
    /// is also fed the way the grader ran the same package. Left empty by default
    /// — then a package's fingerprint understates the package truth and
    /// <see cref="Conform.Run"/> leaves the verdict <c>null</c> rather than trust
    /// it.</summary>
    public System.Collections.Generic.IReadOnlyList<
        (ConformFraming Framing, ulong[] Video, ulong[] Fine)> Framed { get; init; }
        = System.Array.Empty<(ConformFraming, ulong[], ulong[])>();
}
