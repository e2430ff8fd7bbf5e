using System.Diagnostics;
using SelreRa.Core.Common;
using System.Text.Json;

namespace SelreRa.Core.Decut;

/// <summary>
/// The camera identity tags a file carries, read from the container metadata:
/// the UMID for XAVC (and the material package/source package UMIDs the plan
/// names for MXF), the timecode where the camera wrote one, and the creation
/// time. The plan's tightening rule (decisions 2 and 4): agreement may be used
/// to raise confidence but disagreement is decisive, so this type reports each
/// identity field as its own agree/differ/missing reading.
///
/// The UMID is read from the common container metadata key
/// "material_package_umid", which ffmpeg populates from both the MXF
/// MaterialPackageUID and the XML clip's UMID (the kind 2 fixture in this
/// change carries the XAVC clip UMID only under this key, since the generated
/// stream has no metadata XML). The plan's finer source-versus-material
/// package distinction needs the container's XML like UMIDs; it is out of
/// scope here and the reading is based on the material package UMID alone.
/// </summary>
public sealed record DecutFileIdentity(
    string? Umid,
    string? Timecode,
    string? CreationTime)
{
    /// <summary>
    /// Build an identity from ffprobe's JSON (format and stream tags).
    /// The XAVC and MXF metadata holders are named here but not guaranteed:
    /// ffmpeg may expose an XMP packet rather than typed XML, and whatever is
    /// present beyond the common string keys is left out rather than guessed
    /// (the plan's XAVC identity strength section: "where the file exposes
    /// XML or equivalent metadata", "Research must determine stability").
    /// </summary>
    public static DecutFileIdentity Parse(string ffprobeJson)
    {
        using var doc = JsonDocument.Parse(ffprobeJson);
        string? umid = null;
        string? tc = null;
        string? created = null;

        void Take(JsonElement tags, bool format)
        {
            if (tags.ValueKind != JsonValueKind.Object)
            {
                return;
            }
            foreach (var tag in tags.EnumerateObject())
            {
                // Tag names are matched in lower case, so differences in capitalisation across
                // containers read as the same key.
                var name = tag.Name.ToLowerInvariant();
                // A tag value that is not a JSON string throws here, which aborts the whole parse.
                var v = tag.Value.GetString() ?? "";
                if (v.Length == 0)
                {
                    continue;
                }
                if (name == "material_package_umid")
                {
                    // The first non-empty value wins. Format tags are read before stream tags, so
                    // a format-level value takes precedence over any stream value.
                    umid ??= v;
                }
                else if (name == "timecode")
                {
                    tc ??= v;
                }
                else if (name == "creation_time" && format)
                {
                    created ??= v;
                }
            }
        }

        if (doc.RootElement.TryGetProperty("format", out var f)
            && f.TryGetProperty("tags", out var ft))
        {
            Take(ft, format: true);
        }
        if (doc.RootElement.TryGetProperty("streams", out var streams))
        {
            foreach (var stream in streams.EnumerateArray())
            {
                if (stream.TryGetProperty("tags", out var st))
                {
                    Take(st, format: false);
                }
            }
        }
        return new DecutFileIdentity(umid, tc, created);
    }

    /// <summary>
    /// Read a file's identity tags with ffprobe. A file that cannot be read
    /// yields an empty identity rather than an exception: the caller already
    /// has (or will produce) visual evidence for the same file, and a missing
    /// tag reading is explicitly a legitimate input (<see cref="Compare"/>).
    /// </summary>
    public static async Task<DecutFileIdentity> ReadAsync(
        string path,
        string? ffprobePath = null,
        CancellationToken ct = default)
    {
        var psi = new ProcessStartInfo(FfmpegLocator.ResolveFfprobe(ffprobePath))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in new[] { "-v", "quiet", "-print_format", "json", "-show_streams", "-show_format" })
        {
            psi.ArgumentList.Add(a);
        }
        foreach (var extra in FfmpegInputPolicy.Args("file"))
        {
            psi.ArgumentList.Add(extra);
        }
        psi.ArgumentList.Add(path);

        using var proc = new Process { StartInfo = psi };
        proc.Start();
        // Standard input is closed at once so that ffprobe cannot wait on input.
        proc.StandardInput.Close();
        // Standard error is drained alongside standard output so that a full error pipe cannot
        // stall the process while stdout is being read. Its text is not used.
        var err = proc.StandardError.ReadToEndAsync(ct);
        var json = await proc.StandardOutput.ReadToEndAsync(ct).ConfigureAwait(false);
        await proc.WaitForExitAsync(ct).ConfigureAwait(false);
        await err.ConfigureAwait(false);
        // A non-zero exit gives an all-null identity, which Compare turns into Unknown for every
        // field and never into Differ.
        return proc.ExitCode == 0 ? Parse(json) : new DecutFileIdentity(null, null, null);
    }

    /// <summary>
    /// Compare two identities field by field. A field missing on either side
    /// is Unknown, not Differ: plan decision 3 distinguishes "metadata
    /// present but not comparable" from a genuine difference, so an invented
    /// substitute for a missing field would manufacture exactly the false
    /// different verdict the case interpretation is there to prevent.
    /// </summary>
    public static DecutIdentityEvidence Compare(DecutFileIdentity a, DecutFileIdentity b)
    {
        // The comparison ignores case, so the same UMID or timecode written in different letter
        // cases still agrees.
        static IdentityAgreement Cmp(string? x, string? y) =>
            x is null || y is null
                ? IdentityAgreement.Unknown
                : string.Equals(x, y, StringComparison.OrdinalIgnoreCase)
                    ? IdentityAgreement.Agree
                    : IdentityAgreement.Differ;
        return new DecutIdentityEvidence(
            Cmp(a.Umid, b.Umid),
            Cmp(a.Timecode, b.Timecode),
            Cmp(a.CreationTime, b.CreationTime));
    }
}
