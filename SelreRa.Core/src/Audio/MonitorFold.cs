namespace SelreRa.Core.Audio;

/// <summary>
/// The editor's monitors: every monitored strip folded onto one stereo pair.
///
/// Each strip's bed — not its one dominant source — is carried through the
/// fold: every assignment of the strip's source on a listened bus adds its
/// seat's contribution to the strip's left and right planes.
///
/// <see cref="Audition"/> is the LFE lift applied before the fold, so an
/// auditioned strip that feeds the LFE stays audible. The fold itself cannot do
/// that — its LFE row carries no plane — so the offset is a monitoring trim
/// made explicit, not a hidden number inside a matrix.
/// </summary>
public sealed record MonitorFold(float[] Left, float[] Right, float[] Audition)
{
    /// <summary>
    /// 1/√2 per plane, so a centre-only source keeps its power across the two
    /// planes of the fold.
    /// </summary>
    public const float Diag = 0.70710678f;

    /// <summary>
    /// A solo is played, not evaluated: a strip that feeds the LFE is lifted by
    /// +10 dB (√10) so that its low end is audible when auditioned.
    /// </summary>
    public const float LfeAudition = 3.1622777f;

    /// <summary>Whether any strip lands on this hardware channel at all.</summary>
    public bool Heard(int c) => c >= 0 && c < Left.Length && (Left[c] != 0f || Right[c] != 0f);

    /// <summary>
    /// Folds every strip through the busses named in <paramref name="listen"/>.
    /// <para>
    /// <paramref name="stripSources"/> names which source each <i>listed</i>
    /// element is a bed for, since what is listed is a bus, not a source. The
    /// positional read (element index + 1) is the fallback for a caller that
    /// never supplies one, or for elements beyond the supplied list.
    /// </para>
    /// </summary>
    public static MonitorFold From(BusLayout layout, IReadOnlyCollection<string> listen, int channels,
        IReadOnlyList<int>? stripSources = null)
    {
        // All three arrays share one length, so Heard's bounds check on Left covers Right too.
        var l = new float[channels];
        var r = new float[channels];
        var aud = new float[channels];

        // Keyed by bus name, so a layout holding two busses with the same listened name throws
        // here rather than folding one of them.
        var buses = layout.Buses.Where(b => listen.Contains(b.Name)).ToDictionary(b => b.Name);

        // Strip PCM layout is parked source order for discrete sources and
        // otherwise follows bed-major/object structured audio order. In both
        // cases, element index + 1 is the positional fallback when a caller
        // omits the explicit bed->source mapping.
        for (int i = 0; i < channels; i++)
        {
            // Falls back to element index + 1 when no mapping is supplied or the list is shorter
            // than the channel count; element 0 reads source 1.
            int src = stripSources is not null && i < stripSources.Count ? stripSources[i] : i + 1;
            bool hasLfe = false;
            // Every assignment of the source is visited, so a bed spread over several seats sums
            // their contributions; a strip with no assignment stays silent on both planes.
            foreach (var a in layout.Assignments.Where(a => a.SourceIndex == src))
            {
                // The LFE lift follows the assignment, whether or not its bus is listened to.
                if (a.BusChannel == "LFE") hasLfe = true;

                // An assignment on a bus outside the listen set is skipped after its LFE check, so
                // it can still lift the audition without reaching either plane.
                if (!buses.TryGetValue(a.BusName, out var bus)) continue;
                var (ll, rr) = Seat(a.BusChannel, bus);
                // Sums are not normalised: a source on both L and C reads left 1 + 0.7071 =
                // 1.7071.
                l[i] += ll;
                r[i] += rr;
            }
            // Only two values occur: √10 when any assignment sits on the LFE seat, otherwise
            // unity.
            aud[i] = hasLfe ? LfeAudition : 1f;
        }

        return new MonitorFold(l, r, aud);
    }

    /// <summary>
    /// What the left and right planes hear of a source on the given seat. The
    /// contribution is decided by the seat name alone; an unknown seat is heard
    /// at full level on both planes.
    /// </summary>
    public static (float L, float R) Seat(string seat, AudioBus bus) => seat switch
    {
        "Lt" or "L" => (1f, 0f),
        "Rt" or "R" => (0f, 1f),
        "C" => (Diag, Diag),

        // The LFE lands on neither plane.
        "LFE" => (0f, 0f),

        // A surround SIDE lands on one plane, not at stereo's centre, at the
        // centre's split rather than full level. This is a width choice, not a
        // level trim.
        "Ls" or "Lc" or "Lss" or "Lst" or "Lrs" => (Diag, 0f),
        "Rs" or "Rc" or "Rss" or "Rst" or "Rrs" => (0f, Diag),

        // A mono surround cell is split equally (unity sum across the planes)
        // so it does not dominate either side.
        "Cs" or "S" => (0.5f, 0.5f),
        _ => (1f, 1f),
    };
}
