using System.Globalization;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace SelreRa.Core.Updates;

/// <summary>
/// A feed makes this machine download a program, so the feed is trusted only
/// when its Ed25519 signature checks out against the release key, verified
/// with BouncyCastle.
/// </summary>
public static class UpdateFeedTrust
{
    /// <summary>
    /// The public half of the release key. Public by design: nothing here can
    /// sign. Must match the key the signing tool signs with.
    /// </summary>
    public const string FeedPublicKeyHex =
        "ba72968583a25f80ab586485916c26dcd85747acd6937db17c0fbe905de98f8c";

    /// <summary>Bound on the free text, so a crafted feed cannot make the help build a huge dialog.</summary>
    public const int MaxNotes = 600;

    /// <summary>True only when the signature over the feed's signed fields
    /// checks out against <see cref="FeedPublicKeyHex"/>; <paramref name="why"/>
    /// names the reason otherwise, for the log and the status line.</summary>
    public static bool IsTrusted(UpdateFeed? feed, out string why,
        string publicKeyHex = FeedPublicKeyHex)
    {
        // why is set on every path, empty on success, since an out parameter must be assigned
        // before return.
        why = "";
        if (feed is null) { why = "no update information"; return false; }
        if (string.IsNullOrWhiteSpace(feed.Signature)) { why = "it is not signed"; return false; }

        byte[] sig, key;
        try
        {
            // Trim tolerates whitespace around the signature; any other bad Base64 or hex lands in
            // the catch below.
            sig = Convert.FromBase64String(feed.Signature.Trim());
            key = Convert.FromHexString(publicKeyHex);
        }
        catch (FormatException) { why = "its signature is malformed"; return false; }

        // The lengths are checked before the key is built, so a wrong-sized key or signature is
        // reported as malformed here.
        if (sig.Length != Ed25519.SignatureSize || key.Length != Ed25519PublicKeyParameters.KeySize)
        { why = "its signature is malformed"; return false; }

        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(key, 0));
        // The signature covers the UTF-8 bytes of CanonicalText exactly; any change in how that
        // text is built breaks every existing signature.
        var bytes = global::System.Text.Encoding.UTF8.GetBytes(feed.CanonicalText);
        verifier.BlockUpdate(bytes, 0, bytes.Length);
        if (!verifier.VerifySignature(sig))
        { why = "its signature does not match: it was changed, or not signed by DorsaDex"; return false; }

        return true;
    }

    /// <summary>
    /// A feed this app shows the download link from. A feed names which app
    /// and which build it is for, and one that does not agree with this
    /// build is refused with its own reason.
    /// </summary>
    /// <remarks>
    /// A feed without the second signature never names a product, so it fails
    /// closed here with its own reason rather than being waved through.
    /// </remarks>
    public static bool IsTrustedFor(UpdateFeed? feed, string product, string variant,
        out string why, string publicKeyHex = FeedPublicKeyHex)
    {
        why = "";
        if (feed is null) { why = "no update information"; return false; }
        // Only the second signature is consulted here; a feed carrying just the first one is
        // refused.
        if (string.IsNullOrWhiteSpace(feed.Signature2))
        { why = "it does not say which app it is for"; return false; }

        // The product and variant have to match this build before the
        // signature question is asked at all.
        if (!string.Equals(feed.Product, product, StringComparison.Ordinal))
        { why = "it is for another app (" + (feed.Product ?? "none") + ")"; return false; }
        // Both comparisons are ordinal, so "Agent" does not match "agent".
        if (!string.Equals(feed.Variant, variant, StringComparison.Ordinal))
        { why = "it is for the " + (feed.Variant ?? "unnamed") + " build, not this one"; return false; }

        // Product and variant are read before this check, so the reasons above can name unverified
        // values; they only ever lead to a refusal.
        return Verify(feed.Signature2, feed.CanonicalText2, publicKeyHex, out why);
    }

    // One Ed25519 check over text already taken from the feed by the caller.
    private static bool Verify(string signature, string text, string publicKeyHex,
        out string why)
    {
        why = "";
        byte[] sig, key;
        try
        {
            sig = Convert.FromBase64String(signature.Trim());
            key = Convert.FromHexString(publicKeyHex);
        }
        catch (FormatException) { why = "its signature is malformed"; return false; }

        if (sig.Length != Ed25519.SignatureSize || key.Length != Ed25519PublicKeyParameters.KeySize)
        { why = "its signature is malformed"; return false; }

        var verifier = new Ed25519Signer();
        // Init(false, …) sets the signer up to verify, not to sign.
        verifier.Init(false, new Ed25519PublicKeyParameters(key, 0));
        var bytes = global::System.Text.Encoding.UTF8.GetBytes(text);
        verifier.BlockUpdate(bytes, 0, bytes.Length);
        if (!verifier.VerifySignature(sig))
        { why = "its signature does not match: it was changed, or not signed by DorsaDex"; return false; }

        return true;
    }

    /// <summary>
    /// The feed's URL if it is safe to hand to the next step, otherwise
    /// <paramref name="fallback"/>. A URL that points off the download host
    /// and folder is refused, not followed.
    /// </summary>
    public static string SafeDownloadUrl(string? url, string fallback,
        string host = "downloads.example", string pathPrefix = "/downloads/")
    {
        // Every refusal returns the fallback unchanged, so a caller passing "" can detect a
        // refusal by the empty result.
        if (string.IsNullOrWhiteSpace(url)) return fallback;
        // Requiring an absolute URI keeps a relative path from being resolved against some other
        // base.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u)) return fallback;
        if (u.Scheme != Uri.UriSchemeHttps
            || !string.Equals(u.Host, host, StringComparison.OrdinalIgnoreCase)
            || !u.IsDefaultPort
            || u.UserInfo.Length != 0
            || u.Query.Length != 0 || u.Fragment.Length != 0)
            return fallback;

        // The Uri already collapses dot segments into one canonical path,
        // so a path leaving the directory collapses before this sees it.
        if (!u.AbsolutePath.StartsWith(pathPrefix, StringComparison.Ordinal)
            || !u.AbsolutePath.EndsWith(".dmg", StringComparison.OrdinalIgnoreCase)
            || u.AbsolutePath.Contains("/../", StringComparison.Ordinal))
            return fallback;

        // AbsoluteUri is the normalized form, so the caller gets what was checked rather than the
        // raw text.
        return u.AbsoluteUri;
    }

    /// <summary>Release notes with the control and bidirectional-text
    /// characters a lookalike could be written in removed, and the length
    /// bounded, so a crafted feed cannot ask the help to show anything but a
    /// short block of ordinary text. A newline is kept.</summary>
    public static string SafeNotes(string? notes)
    {
        if (string.IsNullOrEmpty(notes)) return "";
        // The capacity is only a size hint; the actual bound is MaxNotes plus the ellipsis.
        var sb = new StringBuilder(Math.Min(notes.Length, MaxNotes));
        foreach (var c in notes)
        {
            // A newline is kept before the category test, which would otherwise drop it as a
            // control character.
            if (c == '\n') { sb.Append(c); continue; }
            var cat = char.GetUnicodeCategory(c);
            // Dropping surrogates also drops every character outside the Basic Multilingual Plane,
            // emoji included.
            if (cat is UnicodeCategory.Control or UnicodeCategory.Format
                or UnicodeCategory.Surrogate or UnicodeCategory.PrivateUse
                or UnicodeCategory.OtherNotAssigned)
                continue;
            sb.Append(c);
            // Removed characters do not count toward the bound, so 600 kept characters end the
            // loop, giving 601 with the ellipsis.
            if (sb.Length >= MaxNotes) { sb.Append('…'); break; }
        }
        // The trim runs after the bound, so the result can be shorter than MaxNotes.
        return sb.ToString().Trim();
    }
}
