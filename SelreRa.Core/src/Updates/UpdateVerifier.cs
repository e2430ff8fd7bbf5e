/*
 * Decides whether a downloaded file is the one the feed describes by comparing its length and then
 * its SHA-256 digest with the feed's values, and Accept acts on that decision. A match moves the
 * partial file to its final name, a size or digest mismatch deletes the partial file, and the
 * other outcomes leave files as they are.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace SelreRa.Core.Updates;

public static class UpdateVerifier
{
  public static (UpdateVerifyOutcome Outcome, string Why) Check(string path, UpdateFeed feed)
  {
    // The feed must give both a size and a digest; without either the file is not examined.
    if (feed.Size is not { } size || string.IsNullOrWhiteSpace(feed.Sha256))
      return (UpdateVerifyOutcome.Unsigned, "the feed does not say the file's size and fingerprint");

    if (!File.Exists(path)) return (UpdateVerifyOutcome.Missing, "the file is not there");

    long length = new FileInfo(path).Length;
    // The length check comes first, so a wrong-sized file is rejected without hashing it.
    if (length != size)
      return (UpdateVerifyOutcome.SizeMismatch, "its size is " + length + " bytes, not " + size);

    string digest = Sha256Hex(path);
    // The feed's digest is trimmed and compared without regard to case; the message shows at most
    // twelve characters of each, guarding a feed digest shorter than twelve.
    if (!string.Equals(digest, feed.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
      return (UpdateVerifyOutcome.HashMismatch, "its fingerprint is " + digest[..12] + "…, not "
                                                + feed.Sha256.Trim()[..Math.Min(12, feed.Sha256.Trim().Length)] + "…");

    return (UpdateVerifyOutcome.Match, "size and fingerprint match");
  }

  public static (UpdateVerifyOutcome Outcome, string Why) Accept(string partialPath, string finalPath, UpdateFeed feed)
  {
    var (outcome, why) = Check(partialPath, feed);
    if (outcome == UpdateVerifyOutcome.Match)
    {
      // File.Move without overwrite throws when the target exists, so an earlier final file is
      // removed first.
      if (File.Exists(finalPath)) File.Delete(finalPath);
      File.Move(partialPath, finalPath);
    }
    else if (outcome is UpdateVerifyOutcome.SizeMismatch or UpdateVerifyOutcome.HashMismatch)
    {
      // Only an IOException from deleting is ignored; the mismatch outcome is still returned.
      try { File.Delete(partialPath); } catch (IOException) { }
    }
    return (outcome, why);
  }

  public static string Sha256Hex(string path)
  {
    using var stream = File.OpenRead(path);
    return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
  }
}
