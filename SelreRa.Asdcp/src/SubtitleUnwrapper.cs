using SelreRa.Core.DCP;

namespace SelreRa.Asdcp;

/// <summary>
/// Substitutes the ASDCP reader for the decrypting subtitle-MXF pick-up.
/// </summary>
public static class SubtitleUnwrapper
{
    /// <summary>
    /// This replaces any unwrapper assigned earlier.
    /// </summary>
    public static void Register() =>
        EncryptedSubtitleUnwrap.Unwrapper = Unwrap;

    // The signature is SelreRa.Core.DCP.EncryptedSubtitleUnwrap.Unwrapper as written down there.
    public static (SubtitleUnwrapOutcome Outcome, string Detail) Unwrap(string mxfPath, string folder)
    {
        // The native library must be registered before the ABI check and the probe call into it.
        AsdcpNativeLoader.EnsureRegistered();
        AsdcpMarshal.VerifyAbi();

        var id = new byte[16];
        int rc = RaldenixAsdcpNative.raldenix_asdcp_tt_probe_key(mxfPath, id, out int encrypted);
        if (rc != 0)
            return (SubtitleUnwrapOutcome.NotApplicable, null);                // unreadable MXF
        if (encrypted == 0)
            return (SubtitleUnwrapOutcome.NotApplicable, null);                // a plain Timed Text MXF gets nothing from here
        // An encrypted track with no stored key for its 16-byte id reports NotApplicable rather than
        // Failed.
        if (!KdmKeyStore.TryGetByBytes(id, out byte[] key) || key is null)
            return (SubtitleUnwrapOutcome.NotApplicable, null);

        System.Array.Clear(key);
        try
        {
            using var sub = NativeSubtitleReader.Open(mxfPath);
            if (!sub.Decrypted)
                return (SubtitleUnwrapOutcome.Failed, "the reader did not apply the key");
            string stem = System.IO.Path.GetFileNameWithoutExtension(mxfPath);
            EncryptedSubtitleUnwrap.WritePrivateFile(System.IO.Path.Combine(folder, stem), System.Text.Encoding.UTF8.GetBytes(sub.XmlPayload));
            for (int i = 0; i < sub.ResourceCount; i++)
                EncryptedSubtitleUnwrap.WritePrivateFile(CombineInside(folder, sub.ResourceId(i)), sub.ResourceData(i));
            return (SubtitleUnwrapOutcome.Decrypted, null);
        }
        catch (System.Exception ex)
        {
            // Any exception, including a rejected resource name, becomes Failed with its message,
            // so files written before it stay in the folder.
            return (SubtitleUnwrapOutcome.Failed, ex.Message);
        }
    }

    // Joins a resource name to the target folder and requires the result to lie within that folder.
    private static string CombineInside(string folder, string name)
    {
        string combined = System.IO.Path.Combine(folder, name);
        // An empty folder is measured against the current directory, matching how Combine treats
        // it.
        string baseFull = System.IO.Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
        string prefix = System.IO.Path.EndsInDirectorySeparator(baseFull) ? baseFull : baseFull + System.IO.Path.DirectorySeparatorChar;
        string full = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseFull, name));
        // The separator on the prefix stops a sibling such as "folder2" from passing as inside
        // "folder"; names that climb out with ".." or are rooted fail this ordinal check.
        if (!full.StartsWith(prefix, System.StringComparison.Ordinal))
            throw new System.IO.InvalidDataException($"resource id '{name}' does not name a file inside the target folder");
        // The unnormalized combined path is returned; the full path serves only the check.
        return combined;
    }
}
