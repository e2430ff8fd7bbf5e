using System;
using System.Collections.Generic;
using System.IO;
using SelreRa.Core;
using SelreRa.Core.Common;
using SelreRa.Core.DCP;

namespace SelreRa.DCP.Host.Avalonia;

/// <summary>
/// The screen-independent core of the Proxy Library window: scanning the proxy folder and
/// classifying every proof against the package folder and the CPL the operator has open.
/// </summary>
public static class ProxyLibrary
{
    /// <summary>
    /// One full scan. Pure and synchronous.
    /// A proof whose record names THIS package folder is "current"; everything else is "other".
    /// </summary>
    public static ScanResult Scan(string proxyDir, string currentDcpFolder, string activeProxyPath,
        string? openCplUuid = null, IReadOnlyList<string>? openReels = null)
    {
        var r = new ScanResult();
        // A missing proxy folder yields an empty result rather than an error, so the window just
        // shows empty lists.
        if (!Directory.Exists(proxyDir)) return r;
        string[] movs;
        try
        {
            var all = new List<string>();
            // Both extensions are gathered before sorting so one newest-first order spans mp4 and
            // mov files together.
            all.AddRange(Directory.GetFiles(proxyDir, "*.mp4"));
            all.AddRange(Directory.GetFiles(proxyDir, "*.mov"));
            movs = all.ToArray();
            // NEWEST first: the proof just made sits at the top of its list.
            Array.Sort(movs, (a, b) => File.GetLastWriteTimeUtc(b).CompareTo(File.GetLastWriteTimeUtc(a)));
        }
        catch { return r; }

        string currentNorm = NormalizeDir(currentDcpFolder);
        foreach (var mov in movs)
        {
            // In-progress generator outputs are skipped so a half-written file is neither listed
            // nor counted in the totals.
            if (DcpProxyGenerator.IsPartialPath(mov)) continue;
            ProxyLibraryRow row;
            bool isCurrent;
            try
            {
                // A file that fails to build a row, for example one deleted mid-scan, is dropped
                // alone; the rest of the scan continues.
                row = BuildRow(mov, currentNorm, activeProxyPath, openCplUuid, openReels, out isCurrent);
            }
            catch { continue; }

            (isCurrent ? r.Current : r.Other).Add(row);
            r.TotalBytes += row.SizeBytes;
            // Orphaned rows are counted in TotalBytes as well, so OrphanBytes is always a subset
            // of the total.
            if (row.IsOrphaned) { r.OrphanBytes += row.SizeBytes; r.OrphanCount++; }
        }

        // Generator debris: temporary audio files left behind by interrupted generations.
        try
        {
            // Only names ending "_temp.pcm" that the reclaim check accepts count as debris; a file
            // whose size cannot be read is still listed, adding zero bytes.
            foreach (var pcm in Directory.GetFiles(proxyDir, "*_temp.pcm"))
                if (ProxyReclaim.IsGeneratorTempAudio(pcm))
                {
                    r.DebrisFiles.Add(pcm);
                    try { r.DebrisBytes += new FileInfo(pcm).Length; } catch { }
                }
        }
        catch { }

        return r;
    }

    private static ProxyLibraryRow BuildRow(string mov, string curNorm, string? activePath,
        string? openCplUuid, IReadOnlyList<string>? openReels, out bool isCurrent)
    {
        long size = 0;
        try { size = new FileInfo(mov).Length; } catch { }
        // Both paths are made absolute and compared case-insensitively so relative or differently
        // cased spellings of the active proof still match.
        bool active = activePath != null
            && string.Equals(Path.GetFullPath(mov), Path.GetFullPath(activePath), StringComparison.OrdinalIgnoreCase);

        var sc = ProxySidecar.Load(mov);
        if (sc == null)
        {
            // No record: the composition it was made from is unknown.
            bool present = false;
            // Separates a record that exists but cannot be parsed from one that is absent, so the
            // detail line can tell the two apart.
            try { present = File.Exists(ProxySidecar.SidecarPathFor(mov)); } catch { }
            string why = present
                ? "metadata sidecar exists but is UNREADABLE"
                : "no metadata sidecar · pre-sidecar era, or an interrupted generation";
            isCurrent = false;                      // no record ⇒ cannot claim it is from THIS folder
            return new ProxyLibraryRow
            {
                FilePath = mov, SizeBytes = size, IsActive = active, HasSidecar = false,
                Binding = openCplUuid != null ? ProxyBinding.Unverifiable : null,
                BindReason = "it has no readable record of the composition it was made from; regenerate it.",
                Title = Path.GetFileName(mov),
                Detail = $"({why} · {FmtSize(size)} · provenance unknown)",
            };
        }

        // An empty current folder never matches, so with no package open every proof lands in
        // "other".
        isCurrent = curNorm.Length > 0
            && string.Equals(NormalizeDir(sc.SourceDcpFolder), curNorm, StringComparison.OrdinalIgnoreCase);
        ProxySourceState src = sc.CheckSource(out string why_);
        bool stale   = src == ProxySourceState.Stale;
        bool orphaned = src == ProxySourceState.Orphaned;
        bool offline = src == ProxySourceState.Offline;
        string offlineReason = offline ? why_ : "";
        // Clearing the reason here keeps StaleReason empty unless the source actually changed;
        // offline proofs carry their reason in OfflineReason instead.
        if (!stale) why_ = "";               // StaleReason is only for the changed case

        // Bound to the open composition, when one is open.
        ProxyBinding? binding = null;
        string bindReason = "";
        // With no composition open the binding stays null, which is distinct from Unknown for a
        // proof that has no record.
        if (openCplUuid != null)
            binding = sc.BindTo(openCplUuid, openReels, out bindReason);

        return new ProxyLibraryRow
        {
            FilePath     = mov,
            SizeBytes    = size,
            IsActive     = active,
            HasSidecar   = true,
            Binding      = binding,
            BindReason   = bindReason,
            IsStale      = stale,
            IsOrphaned   = orphaned,
            StaleReason  = why_,
            IsOffline    = offline,
            OfflineReason = offlineReason,
            SourceState  = src,
            CplUuid      = sc.CplUuid ?? "",
            Title        = string.IsNullOrWhiteSpace(sc.CplTitle) ? Path.GetFileName(mov) : sc.CplTitle,
            Detail       = BuildDetail(sc, size),
        };
    }

    /// <summary>Detail line under a row: "Full (1998x1080) · Lo/Ro · 05:00 · 1.4 GB · 2026-07-16 18:00".</summary>
    private static string BuildDetail(ProxySidecar sc, long size)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        string level = LowresName(sc.LowresLevel);
        if (sc.EncodedWidth > 0 && sc.EncodedHeight > 0) level += string.Format(inv, " ({0}x{1})", sc.EncodedWidth, sc.EncodedHeight);
        string dur = "";
        if (sc.FrameCount > 0 && sc.FpsExact > 0)
        {
            // Duration comes from frames over exact rate, e.g. 7200 frames at 24 fps is 300 s,
            // shown as "05:00"; an hour or more adds an hours field.
            var ts = TimeSpan.FromSeconds(sc.FrameCount / sc.FpsExact);
            dur = ts.TotalHours >= 1
                ? string.Format(inv, "{0}:{1:D2}:{2:D2}", (int)ts.TotalHours, ts.Minutes, ts.Seconds)
                : string.Format(inv, "{0:D2}:{1:D2}", ts.Minutes, ts.Seconds);
        }
        // An unset timestamp is left out of the detail line rather than shown as the minimum date.
        string made = sc.GeneratedAtUtc != default ? sc.GeneratedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", inv) : "";
        var parts = new List<string> { level, AudioName(sc.AudioVariant) };
        if (dur.Length > 0) parts.Add(dur);
        parts.Add(FmtSize(size));
        if (made.Length > 0) parts.Add(made);
        return string.Join(" · ", parts);
    }

    private static string LowresName(int lv) => lv switch
    {
        0 => "Full", 1 => "1/2", 2 => "1/4", 3 => "1/8", _ => "lowres " + lv.ToString(System.Globalization.CultureInfo.InvariantCulture),
    };

    private static string AudioName(string variant)
    {
        var v = (variant ?? "").Trim().ToLowerInvariant();
        // Checked in order, so a variant containing "51" is named 5.1 even if it also contains
        // another token; unknown text is shown as given, empty as "?".
        if (v.Contains("51")) return "5.1";
        if (v.Contains("lr") || v.Contains("loro")) return "Lo/Ro";
        if (v.Contains("sil") || v.Contains("mute") || v.Contains("none")) return "silent";
        return v.Length > 0 ? variant : "?";
    }

    /// <summary>Formats a byte count for display.</summary>
    public static string FmtSize(long bytes) => ByteSize.Format(bytes);

    private static string NormalizeDir(string? d)
    {
        if (string.IsNullOrWhiteSpace(d)) return "";
        // Trailing separators are trimmed so "X\" and "X" compare equal; a path GetFullPath
        // rejects falls back to the trimmed raw text.
        try { return Path.GetFullPath(d).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        catch { return d.Trim(); }
    }

    /// <summary>Both buckets, the disk total, the orphan subtotal and the debris — one model so the window never disagrees with itself.</summary>
    public sealed class ScanResult
    {
        public List<ProxyLibraryRow> Current { get; } = new();
        public List<ProxyLibraryRow> Other { get; } = new();
        public long TotalBytes { get; set; }
        public long OrphanBytes { get; set; }        // sum of orphaned rows (subset of TotalBytes)
        public int OrphanCount { get; set; }
        public List<string> DebrisFiles { get; } = new();
        public long DebrisBytes { get; set; }
    }
}
