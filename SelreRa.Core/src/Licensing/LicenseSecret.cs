namespace SelreRa.Core.Licensing;

/// <summary>
/// Static holder for the gated-build secret the native library derives.
///
/// <list type="bullet">
///   <item><description><see cref="Provider"/> — a settable static the host assigns to the native
///     secret getter after a successful native derive.</description></item>
///   <item><description><see cref="Available"/> — true when the provider returns a non-empty secret.</description></item>
///   <item><description><see cref="Require"/> — throws <see cref="LicenseRequiredException"/> when no
///     secret is available.</description></item>
/// </list>
/// </summary>
public static class LicenseSecret
{
    /// <summary>
    /// Supplies the derived secret once the native library has opened it. Returns the secret,
    /// or null/empty when closed.
    /// </summary>
    public static Func<byte[]?>? Provider { get; set; }

    /// <summary>True when a secret is available this launch.</summary>
    public static bool Available
    {
        get
        {
            // The provider runs on every read, so a provider that starts returning null or empty
            // locks features again without restarting.
            var s = Provider?.Invoke();
            // A non-null but zero-length secret counts as closed, the same as no provider.
            return s != null && s.Length > 0;
        }
    }

    /// <summary>
    /// "No entitlement → no feature" gate site: throws with an honest message the UI presents
    /// verbatim when no secret is available.
    /// </summary>
    /// <param name="message">the user-facing lock message, presented verbatim.</param>
    public static void Require(string message)
    {
        // Unset Provider makes Available false, so Require throws until the host assigns one.
        if (!Available)
            throw new LicenseRequiredException(message);
    }
}
