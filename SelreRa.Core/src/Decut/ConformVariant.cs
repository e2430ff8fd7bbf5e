using System.Globalization;

namespace SelreRa.Core.Decut;

/// <summary>
/// One way a captured source can be cut in: the whole source, or a part of it, read directly or at a speed.
/// </summary>
/// <param name="RealId">The capture this variant structures. The id of the thing that actually exists.</param>
/// <param name="Framing">How the source was chosen to cover the shot. <see cref="ConformFraming.Full"/> is the default.</param>
/// <param name="Speed">Source frames for each render frame. 1 is a direct read.</param>
/// <param name="Phase">The source frame offset matching the render's frame 0.</param>
/// <param name="SourceFps">The rate the source frames advance at for a read at a speed.</param>
/// <param name="Interpreted">
/// True when this variant says the source's frames were laid into the timeline differently from the way
/// they were made; <see cref="RealFrame"/> then ignores <see cref="Speed"/>.
/// </param>
public sealed record ConformVariant(
    string RealId,
    ConformFraming Framing,
    double Speed,
    double Phase,
    double SourceFps,
    bool Interpreted)
{
    /// <summary>
    /// The unit separator keeps the parts of an id apart, since it is unlikely to occur in a
    /// capture id.
    /// </summary>
    private const char Sep = '\x1F';

    /// <summary>
    /// The name the variant is known by: <see cref="RealId"/> alone for a whole direct read, otherwise
    /// <see cref="RealId"/> followed by the framing, speed, phase and whether it is interpreted.
    /// </summary>
    public string Id => (Framing != ConformFraming.Full || Speed != 1.0 || Phase != 0.0 || Interpreted)
        ? RealId + Sep + Framing + Sep + Speed.ToString("R", CultureInfo.InvariantCulture) + Sep + Phase.ToString("R", CultureInfo.InvariantCulture) + Sep + (Interpreted ? "i" : "s")
        : RealId;

    /// <summary>The real source frame the variant shows at render frame <paramref name="v"/>.</summary>
    public int RealFrame(int v) =>
        // An interpreted read ignores the speed; only the offset applies.
        !Interpreted && Speed != 1.0
            ? (int)Math.Floor(v * Speed + Phase + 1e-9)
            : v + (int)Phase;
}
