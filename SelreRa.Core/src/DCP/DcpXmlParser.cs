using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using SelreRa.Core.Timecode;
using SelreRa.Core.TimedText;

namespace SelreRa.Core.DCP;

/// <summary>
/// Parses SMPTE / Interop ASSETMAP, CPL (Composition Playlist) and PKL (Packing List) XML documents.
/// </summary>
public static class DcpXmlParser
{
    // ---------------------------------------------------------------- AssetMap

    /// <summary>
    /// Returns the CPL XML file paths and PKL XML file paths from the ASSETMAP in the given folder.
    /// </summary>
    public static (List<string> CplPaths, List<string> PklPaths) ParseAssetMap(string dcpFolder)
    {
        // Any not-well-formed error found by ReadAssetMap is dropped here, so callers of this
        // overload just see whatever lists were collected.
        var read = ReadAssetMap(dcpFolder);
        return (read.CplPaths, read.PklPaths);
    }

    /// <summary>
    /// Like <see cref="ParseAssetMap"/>, but reports a not-well-formed ASSETMAP instead of silently returning
    /// no CPLs (the caller renders a fixed placeholder card). Missing/unreadable file is not an error.
    /// </summary>
    public static DcpAssetMapRead ReadAssetMap(string dcpFolder)
    {
        var cpls = new List<string>();
        var pkls = new List<string>();

        string? path = null;
        try
        {
            var path0 = FindDcpFile(dcpFolder, "ASSETMAP") ?? FindDcpFile(dcpFolder, "ASSETMAP.xml");
            // A missing ASSETMAP is not an error: both lists come back empty with no error
            // attached.
            if (path0 is null || !File.Exists(path0))
                return new DcpAssetMapRead(cpls, pkls, null);
            // The path is assigned only once the file is known to exist, so the XmlException
            // filter below fires only for a real, readable ASSETMAP.
            path = path0;

            var raw = File.ReadAllText(path0);
            var doc = XDocument.Parse(raw);
            var root = doc.Root;
            if (root is null) return new DcpAssetMapRead(cpls, pkls, null);

            // Collect all Asset elements from the AssetList (namespace-agnostic)
            var assets = root.Descendants()
                             .Where(e => e.Name.LocalName == "Asset")
                             .ToList();

            // Two-pass approach:
            // Pass 1: collect PKL UUIDs from assets flagged PackingList=true
            var pklUuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var asset in assets)
            {
                // Pass 1 has to finish before pass 2 so that every PKL's Id is known before
                // candidate CPLs are scanned; a PKL listed after a CPL is still excluded.
                if (GetLocalText(asset, "PackingList").Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    var path2 = GetLocalText(asset, "Path");
                    if (string.IsNullOrEmpty(path2)) continue;
                    var full = ResolveInFolder(dcpFolder, path2);
                    // A PKL is added, and its Id reserved, only when its file exists inside the
                    // folder; a PKL entry with a missing file may still be picked up in pass 2 if
                    // it is XML and mentions a composition playlist.
                    if (full is not null && File.Exists(full))
                    {
                        pkls.Add(full);
                        var uuid = GetLocalText(asset, "Id");
                        // Ids are compared case-insensitively, and an entry with no Id is still
                        // listed as a PKL but cannot exclude anything in pass 2.
                        if (!string.IsNullOrEmpty(uuid)) pklUuids.Add(uuid);
                    }
                }
            }

            // Pass 2: collect CPL XML files, skipping any asset already claimed as a PKL
            foreach (var asset in assets)
            {
                var uuid   = GetLocalText(asset, "Id");
                var path2  = GetLocalText(asset, "Path");

                if (string.IsNullOrEmpty(path2)) continue;

                // Skip if this UUID was already marked as PKL
                if (!string.IsNullOrEmpty(uuid) && pklUuids.Contains(uuid)) continue;
                // Only ".xml" paths can be CPLs; MXF essence and an extensionless ASSETMAP are
                // skipped without being opened.
                if (!path2.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) continue;

                var full = ResolveInFolder(dcpFolder, path2);
                if (full is null || !File.Exists(full)) continue;

                // Read first 2000 chars to determine whether this is a CompositionPlaylist
                try
                {
                    using var reader = new StreamReader(full);
                    var buffer = new char[2000];
                    // Read may return fewer than 2000 chars for a short file; the sample is cut to
                    // the count actually read.
                    var read   = reader.Read(buffer, 0, 2000);
                    var sample = new string(buffer, 0, read);

                    // The root element name appears near the top of a CPL, so a 2000-char prefix
                    // is enough; a CPL with a very long prologue before its root would be missed.
                    if (sample.Contains("CompositionPlaylist", StringComparison.Ordinal))
                        cpls.Add(full);
                }
                catch { /* unreadable file — skip */ }
            }
        }
        catch (XmlException ex) when (path != null)
        {
            // Non-well-formed ASSETMAP → the DCP shows a placeholder card.
            return new DcpAssetMapRead(
                cpls, pkls,
                DcpDocumentError.From(DcpDocumentKind.AssetMap, path, dcpFolder, ex));
        }
        catch { /* unreadable/missing → surface what we have */ }

        // Reached after an IO failure too, in which case the lists hold whatever was found before
        // it.
        return new DcpAssetMapRead(cpls, pkls, null);
    }

    // ------------------------------------------------------------------ CPL

    /// <summary>
    /// Parses a CPL XML file and returns DCP metadata. Throws
    /// <see cref="DcpDocumentNotWellFormedException"/> when the document is not well-formed XML
    /// (the DCP then shows a placeholder card). Missing Title element → "Untitled",
    /// missing ContentKind → "Unknown" are not errors.
    /// </summary>
    public static DcpMetadata ParseCpl(string cplPath, string dcpFolder, int cplCount)
    {
        var raw = File.ReadAllText(cplPath);
        XElement root;
        try
        {
            // A document without a root element makes XDocument.Parse throw XmlException, so in
            // practice this null branch is not reached.
            root = XDocument.Parse(raw).Root
                ?? throw new InvalidOperationException("CPL XML root element is null.");
        }
        catch (XmlException ex)
        {
            throw new DcpDocumentNotWellFormedException(
                DcpDocumentError.From(DcpDocumentKind.Cpl, cplPath, dcpFolder, ex), ex);
        }

        // The raw text is passed on so the standard can be sniffed from the body when the root
        // namespace is not recognised.
        return ParseCplRoot(raw, root, cplPath, dcpFolder, cplCount);
    }

    /// <summary>
    /// Like <see cref="ParseCpl"/>, but a not-well-formed CPL yields <c>metadata=null</c> plus the
    /// kind/file/line/column/reason (so the caller renders a placeholder card) instead of throwing.
    /// </summary>
    public static DcpCplRead ReadCpl(string cplPath, string dcpFolder, int cplCount)
    {
        try
        {
            // Only the not-well-formed case is turned into a result; IO and other errors from
            // ParseCpl still propagate.
            return new DcpCplRead(ParseCpl(cplPath, dcpFolder, cplCount), null);
        }
        catch (DcpDocumentNotWellFormedException ex)
        {
            return new DcpCplRead(null, ex.Error);
        }
    }

    private static DcpMetadata ParseCplRoot(string rawXml, XElement root,
        string cplPath, string dcpFolder, int cplCount)
    {
        // Title: trimmed ContentTitleText, else AnnotationText, else "Untitled".
        string contentTitleText = (GetLocalText(root, "ContentTitleText") ?? "").Trim();
        string title = contentTitleText;
        string titleSource = "ContentTitleText";
        // Whitespace-only ContentTitleText counts as absent, so AnnotationText is used instead;
        // titleSource records which field won, or "none".
        if (string.IsNullOrWhiteSpace(title))
        {
            title = GetLocalText(root, "AnnotationText");
            titleSource = "AnnotationText";
        }
        if (string.IsNullOrWhiteSpace(title))
        {
            title = "Untitled";
            titleSource = "none";
        }

        // Full name: FullContentTitleText from the CPL, trimmed — empty string when absent.
        string? fullName = GetLocalText(root, "FullContentTitleText")?.Trim();

        string contentKind = GetLocalText(root, "ContentKind");
        if (string.IsNullOrWhiteSpace(contentKind))
        {
            contentKind = "Unknown";
        }

        var rawId = GetLocalText(root, "Id");
        // With no Id element rawId is "", so id is "" too.
        var id    = rawId.StartsWith("urn:uuid:", StringComparison.OrdinalIgnoreCase)
                        ? rawId.Substring("urn:uuid:".Length)
                        : rawId;

        var issueDate = GetLocalText(root, "IssueDate");
        var issuer    = GetLocalText(root, "Issuer");
        var creator   = GetLocalText(root, "Creator");

        var rootNamespace = root.Name.NamespaceName;
        // The root namespace decides first; only when it names neither body is the whole raw text
        // searched, where "smpte" anywhere, even in a title, wins over "digicine".
        var standardDetected = rootNamespace.Contains("smpte-ra.org", StringComparison.OrdinalIgnoreCase)
            ? "SMPTE"
            : rootNamespace.Contains("digicine.com", StringComparison.OrdinalIgnoreCase)
                ? "Interop"
                : rawXml.Contains("smpte", StringComparison.OrdinalIgnoreCase)
                    ? "SMPTE"
                    : rawXml.Contains("digicine", StringComparison.OrdinalIgnoreCase)
                        ? "Interop"
                        : "Unknown";

        var editRateRaw = GetLocalText(root, "EditRate");
        // A CPL without a top-level EditRate is treated as 24 fps. GetLocalText takes the first
        // EditRate in document order, which is normally a reel asset's.
        if (string.IsNullOrWhiteSpace(editRateRaw)) editRateRaw = "24 1";

        var editRateFps = ParseEditRate(editRateRaw);

        // Reels — present in both namespaces
        var reels = root.Descendants()
                        .Where(e => e.Name.LocalName == "Reel")
                        .ToList();

        var reelCount = reels.Count;

        // The composition's play length is the sum of each reel's played frames, not
        // (last reel's EntryPoint + Duration). Several reels can share one picture MXF, so:
        //   - each reel's played length is Duration if present, else IntrinsicDuration − EntryPoint (clamped
        //     at >= 0)
        //   - total frames = sum across reels
        //   - total ms = total frames × 1000 / editRateFps
        var totalPlayedFrames = 0L;
        foreach (var reel in reels)
        {
            // A reel with no picture asset falls back to the reel element itself, so the first
            // Duration or IntrinsicDuration found anywhere in the reel is used.
            var asset = PictureAssetOf(reel) ?? reel;
            var played = PlayedFrames(asset);
            // Reels whose length cannot be read return -1 and are left out rather than subtracting
            // from the total.
            if (played > 0) totalPlayedFrames += played;
        }
        // Example: two reels of 1440 and 720 frames at 24 fps give 2160 / 24 × 1000 = 90000 ms.
        double durationMs = totalPlayedFrames > 0 && editRateFps > 0
            ? (totalPlayedFrames / editRateFps) * 1000.0
            : 0.0;

        // String form follows DCP delivery convention: HH:MM:SS:FF (00-indexed frames).
        // Round to the nearest frame via the shared SmpteTimecode helper.
        var durationStr = FormatDurationDisplay(durationMs, editRateFps);

        // Picture format: first reel's picture asset StoredWidth/StoredHeight plus a DCI canvas label;
        // without stored dimensions, the ScreenAspectRatio normalised to a decimal "N.NN".
        var formatStr = "Unknown";
        if (reels.Count > 0)
        {
            var reel0 = reels[0];
            // Probe MainPicture, then MainStereoscopicPicture (3D).
            var mainPicEl = reel0.Descendants().FirstOrDefault(e => e.Name.LocalName == "MainPicture")
                         ?? reel0.Descendants().FirstOrDefault(e => e.Name.LocalName == "MainStereoscopicPicture");

            if (mainPicEl is not null)
            {
                var storedWidthStr  = GetLocalText(mainPicEl, "StoredWidth");
                var storedHeightStr = GetLocalText(mainPicEl, "StoredHeight");

                // Both dimensions must parse and be positive; otherwise the ScreenAspectRatio
                // fallback is used.
                if (int.TryParse(storedWidthStr, out var pw) &&
                    int.TryParse(storedHeightStr, out var ph) && pw > 0 && ph > 0)
                {
                    // DCI 2K/4K container widths — label by width, height within the container.
                    var canonical = (pw, ph) switch
                    {
                        (4096, <= 1716) => " (Scope)",    // 4K Scope 2.39:1
                        (3996, <= 2160) => " (Flat)",     // 4K Flat 1.85:1
                        (2048, <= 858)  => " (Scope 2K)", // 2K Scope 2.39:1
                        (1998, <= 1080) => " (Flat 2K)",  // 2K Flat 1.85:1
                        _               => "",            // non-standard canvas
                    };
                    formatStr = $"{pw}x{ph}{canonical}";
                }
                else
                {
                    // StoredWidth/Height not present — fall back to ScreenAspectRatio from main picture.
                    var sarRaw = GetLocalText(mainPicEl, "ScreenAspectRatio");
                    if (!string.IsNullOrWhiteSpace(sarRaw))
                    {
                        // Example: "239 100" becomes "2.39", and "1.85" stays "1.85".
                        formatStr = NormalizeAspectLabel(sarRaw);
                    }
                }
            }
        }

        // Audio: find first reel's MainSound element, extract channel count
        var soundTrackStr = "MOS (No Audio)";
        var isSoundfieldConvention = false;
        if (reels.Count > 0)
        {
            var reel0 = reels[0];
            var mainSoundEl = reel0.Descendants()
                                   .FirstOrDefault(e => e.Name.LocalName == "MainSound");

            if (mainSoundEl is not null)
            {
                int channelCount = 0;
                string? layoutLabel = null;

                // MainSoundConfiguration "ChannelFormat/ChannelMap" gives the soundfield layout.
                // It is looked up anywhere in the document, regardless of per-reel nesting.
                var docRoot = reels[0].Document?.Root;
                var soundCfgRaw = docRoot?.Descendants()
                    .FirstOrDefault(e => e.Name.LocalName == "MainSoundConfiguration")
                    ?.Value;
                if (!string.IsNullOrWhiteSpace(soundCfgRaw))
                {
                    // Format: "51/L,C,R,Ls,Rs,LFE"; without a slash there is no channel map
                    var slashIdx = soundCfgRaw.IndexOf('/');
                    // Example: "51/L,C,R,Ls,Rs,LFE" gives the format "51" and six channel symbols.
                    var formatPart = (slashIdx >= 0 ? soundCfgRaw[..slashIdx] : soundCfgRaw).Trim();
                    var chSymbols  = slashIdx >= 0
                        ? soundCfgRaw[(slashIdx + 1)..].Split(',', StringSplitOptions.RemoveEmptyEntries)
                        : Array.Empty<string>();
                    var mapCount   = chSymbols.Length;
                    // The channel count passed here is the map length, so without a slash it is 0
                    // and the label carries no "(N ch)".
                    layoutLabel    = ChannelLayoutToLabel(formatPart, mapCount, chSymbols);
                }

                // ChannelCount element (Interop often omits it, but read it if present).
                // A known soundfield layout is never overridden by ChannelCount; it is only
                // used when no layout was established from MainSoundConfiguration.
                var channelCountRaw = GetLocalText(mainSoundEl, "ChannelCount");
                if (layoutLabel is not null)
                {
                    // -1 marks that the layout label wins; it also keeps the count-from-map step
                    // below from running.
                    channelCount = -1;
                }
                else if (int.TryParse(channelCountRaw, out var cc) && cc > 0)
                {
                    channelCount = cc;
                }
                else
                {
                    // Last resort: parse annotation text
                    var annotation = GetLocalText(mainSoundEl, "AnnotationText");
                    if (!string.IsNullOrWhiteSpace(annotation))
                    {
                        // Example: "5.1 6-channel" or "6 ch" gives 6; "ch" needs a word boundary
                        // after it so that "chan" does not match.
                        var acMatch = Regex.Match(annotation, @"(\d+)\s*[-]?\s*(?:channel|ch\b)", RegexOptions.IgnoreCase);
                        if (acMatch.Success && int.TryParse(acMatch.Groups[1].Value, out var acCh) && acCh > 0)
                            channelCount = acCh;
                    }
                }

                // If still 0, count channels from MainSoundConfiguration
                if (channelCount == 0)
                {
                    var soundCfg = reels[0].Document?.Root?.Descendants()
                        .FirstOrDefault(e => e.Name.LocalName == "MainSoundConfiguration")
                        ?.Value;
                    if (!string.IsNullOrWhiteSpace(soundCfg))
                    {
                        var slashIdx = soundCfg.IndexOf('/');
                        var chPart = slashIdx >= 0 ? soundCfg[(slashIdx + 1)..] : soundCfg;
                        var parts = chPart.Split(',', StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length > 0) channelCount = parts.Length;
                    }
                }

                // If a soundfield layout was established, that IS the label — no fallback.
                // If channels can't be interpreted, show a graceful placeholder, not “N ch”.
                if (layoutLabel is not null)
                {
                    soundTrackStr = layoutLabel;
                    isSoundfieldConvention = true;
                }
                else if (channelCount > 0)
                {
                    // Map common counts to convention labels
                    soundTrackStr = ChannelCountToLabel(channelCount);
                }
                else
                {
                    // channelCount can be -1 only when a layout label exists, so this branch means
                    // nothing could be read.
                    soundTrackStr = "Sound (channels unknown)";
                }
            }
        }

        // Subtitles: scan every reel for captions across SMPTE and Interop names, and list
        // distinct (type LANG) entries in ordinal order — e.g. "CC (DE), Subs (EN)".
        var captionSet = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var reel in reels)
        {
            foreach (var el in reel.Descendants())
            {
                var bucket = el.Name.LocalName switch
                {
                    "MainSubtitle" or "Subtitle"                 => "Subs",
                    "MainClosedCaption" or "ClosedCaption" or "ClosedSubtitle" => "CC",
                    "MainOpenCaption" or "OpenCaption" or "MainCaption"        => "OC",
                    _                                            => null,
                };
                if (bucket is null) continue;
                var lang = GetLocalText(el, "Language");
                // A caption with no Language is grouped under "??"; the rest are upper-cased so
                // "en" and "EN" merge.
                if (string.IsNullOrWhiteSpace(lang)) lang = "??";
                else lang = lang.ToUpperInvariant();
                // GetLocalText searches descendants, so a Subtitle element nested inside a
                // MainSubtitle produces its own entry, which may duplicate the outer one and is
                // then removed by the set.
                captionSet.Add($"{bucket} ({lang})");
            }
        }
        var captionsStr = captionSet.Count == 0 ? "None" : string.Join(", ", captionSet);

        // Encryption: root.Descendants() for KeyId elements anywhere in the document
        var keyIdElements = root.Descendants().Where(e => e.Name.LocalName == "KeyId");
        // Key ids are compared without the urn prefix and in lower case, so the same key written
        // two ways is counted once.
        var encryptionKeyIds = keyIdElements
            .Select(e => e.Value.Trim())
            .Where(v => v.Length > 0)
            .Select(v => v.StartsWith("urn:uuid:", StringComparison.OrdinalIgnoreCase)
                ? v.Substring("urn:uuid:".Length)
                : v)
            .Select(v => v.ToLowerInvariant())
            .Distinct()
            .ToList();
        // Encryption is inferred only from the presence of KeyId elements, not from the MXF files.
        var hasEncryption = encryptionKeyIds.Count > 0;

        // Probe the first reel's picture and sound MXFs (resolved through the ASSETMAP).
        MxfProbeResult? firstPictureProbe = null;
        MxfProbeResult? firstSoundProbe = null;
        if (reels.Count > 0)
        {
            var picEl = reels[0].Descendants().FirstOrDefault(e => e.Name.LocalName == "MainPicture")
                     ?? reels[0].Descendants().FirstOrDefault(e => e.Name.LocalName == "MainStereoscopicPicture");
            var soundEl = reels[0].Descendants().FirstOrDefault(e => e.Name.LocalName == "MainSound");
            if (picEl is not null)
            {
                var path = FindMxfPathByUuid(GetLocalText(picEl, "Id"), dcpFolder);
                if (path is not null) firstPictureProbe = MxfProbe.Probe(path);
            }
            if (soundEl is not null)
            {
                var path = FindMxfPathByUuid(GetLocalText(soundEl, "Id"), dcpFolder);
                if (path is not null) firstSoundProbe = MxfProbe.Probe(path);
            }
        }

        // Enrich formatStr with the probed pixel dimensions when it doesn't already carry them.
        if (firstPictureProbe is not null && firstPictureProbe.StoredWidth > 0 && firstPictureProbe.StoredHeight > 0)
        {
            // A label that already has digits and an "x", as in "2048x858 (Scope 2K)", keeps its
            // form; "Unknown" or an aspect label like "2.39" gets the probed size appended.
            bool hasNamedLabel = formatStr.Contains("x", StringComparison.OrdinalIgnoreCase)
                              && formatStr.Any(char.IsDigit);
            if (!hasNamedLabel)
            {
                formatStr = $"{formatStr} ({firstPictureProbe.StoredWidth} x {firstPictureProbe.StoredHeight})";
            }
        }
        // Enrich soundTrackStr with sample rate and bit depth from the audio MXF
        if (firstSoundProbe is not null
            && firstSoundProbe.AudioSamplingRate > 0
            && firstSoundProbe.QuantizationBits > 0
            && !soundTrackStr.StartsWith("MOS", StringComparison.OrdinalIgnoreCase))
        {
            // Example: 48000 Hz and 24 bits give "5.1 (6 ch, 48 kHz, 24-bit)" when the label
            // already ends with ")".
            var khz = firstSoundProbe.AudioSamplingRate / 1000.0;
            // Append (48 kHz, 24-bit) before closing paren if it exists, else append to end.
            if (soundTrackStr.EndsWith(")"))
            {
                soundTrackStr = soundTrackStr[..^1]
                              + $", {khz:F0} kHz, {firstSoundProbe.QuantizationBits}-bit)";
            }
            else
            {
                soundTrackStr = $"{soundTrackStr} ({khz:F0} kHz, {firstSoundProbe.QuantizationBits}-bit)";
            }
        }

        // Total extracted size — walk folder recursively, sum file lengths.
        long extractedSize = 0L;
        int totalFileCount = 0;
        try
        {
            // This counts every file under the folder, including the XML documents and anything
            // not listed in the ASSETMAP.
            foreach (var f in Directory.EnumerateFiles(dcpFolder, "*", SearchOption.AllDirectories))
            {
                totalFileCount++;
                // A file that vanishes or cannot be read between enumeration and measurement is
                // left out of the size but is still counted.
                try { extractedSize += new FileInfo(f).Length; }
                catch { /* unreadable file — skip */ }
            }
        }
        catch { /* folder disappeared or access denied — leave zero */ }

        // ISDCF naming — parsed from the content title, then cross-checked against the resolved CPL fields.
        IsdcfFields? isdcf = string.IsNullOrWhiteSpace(contentTitleText) ? null : IsdcfParser.Parse(contentTitleText);
        if (isdcf is not null)
        {
            // The width passed on is 0 when the picture MXF could not be probed.
            isdcf = IsdcfCorrelator.Apply(
                isdcf,
                formatStr,
                soundTrackStr,
                captionsStr,
                standardDetected,
                contentTitleText,
                contentKind,
                issueDate,
                firstPictureProbe?.StoredWidth ?? 0,
                issuer,
                isSoundfieldConvention);
        }

        return new DcpMetadata(
            title,
            contentKind,
            editRateRaw,
            editRateFps,
            durationMs,
            durationStr,
            formatStr,
            soundTrackStr,
            captionsStr,
            hasEncryption,
            standardDetected,
            reelCount,
            cplCount,
            dcpFolder,
            id,
            issueDate,
            issuer,
            creator,
            extractedSize,
            totalFileCount,
            firstPictureProbe,
            firstSoundProbe,
            isdcf,
            encryptionKeyIds,
            contentTitleText,
            titleSource,
            fullName);
    }

    // ------------------------------------------------------------------ Picture file lookup

    /// <summary>
    /// Reads the first Reel's MainPicture ID from the CPL, resolves it against the ASSETMAP,
    /// and returns the full path to that MXF file. Falls back to the first *.mxf in the folder.
    /// </summary>
    public static string? FindPictureMxf(string cplPath, string dcpFolder)
    {
        try
        {
            var cplRaw = File.ReadAllText(cplPath);
            var cplDoc = XDocument.Parse(cplRaw);
            var root   = cplDoc.Root;
            // Every early exit here uses the folder scan fallback, so a path can come back even
            // when the CPL names no picture.
            if (root is null) return FallbackMxf(dcpFolder);

            var reels = root.Descendants().Where(e => e.Name.LocalName == "Reel").ToList();
            if (reels.Count == 0) return FallbackMxf(dcpFolder);

            // Get MainPicture or MainStereoscopicPicture from first reel
            var mainPic = reels[0].Descendants()
                                  .FirstOrDefault(e => e.Name.LocalName == "MainPicture")
                          ?? reels[0].Descendants()
                                     .FirstOrDefault(e => e.Name.LocalName == "MainStereoscopicPicture");

            if (mainPic is null) return FallbackMxf(dcpFolder);

            // Extract asset UUID from element — may have "urn:uuid:" prefix
            var rawUuid = GetLocalText(mainPic, "Id");
            var targetUuid = rawUuid.StartsWith("urn:uuid:", StringComparison.OrdinalIgnoreCase)
                ? rawUuid.Substring("urn:uuid:".Length)
                : rawUuid;

            if (string.IsNullOrEmpty(targetUuid)) return FallbackMxf(dcpFolder);

            // Find and parse ASSETMAP (could be ASSETMAP or ASSETMAP.xml)
            var assetMapPath = FindDcpFile(dcpFolder, "ASSETMAP") ?? FindDcpFile(dcpFolder, "ASSETMAP.xml");
            if (assetMapPath is not null && File.Exists(assetMapPath))
            {
                // An ASSETMAP parse error is caught below and also ends in the folder scan
                // fallback.
                var amDoc = XDocument.Parse(File.ReadAllText(assetMapPath));
                var amRoot = amDoc.Root;
                if (amRoot is not null)
                {
                    var assets = amRoot.Descendants().Where(e => e.Name.LocalName == "Asset").ToList();
                    foreach (var asset in assets)
                    {
                        var id = GetLocalText(asset, "Id");
                        // Strip urn:uuid: prefix if present
                        var stripped = id.StartsWith("urn:uuid:", StringComparison.OrdinalIgnoreCase)
                            ? id.Substring("urn:uuid:".Length)
                            : id;

                        // Ids are matched without the urn prefix and case-insensitively.
                        if (stripped.Equals(targetUuid, StringComparison.OrdinalIgnoreCase))
                        {
                            var path = GetLocalText(asset, "Path");
                            if (!string.IsNullOrEmpty(path))
                            {
                                var full = ResolveInFolder(dcpFolder, path);
                                // A matching entry whose file is missing or outside the folder
                                // does not stop the loop; a later entry with the same Id can still
                                // match.
                                if (full is not null && File.Exists(full)) return full;
                            }
                        }
                    }
                }
            }
        }
        catch { /* any failure → fallback */ }

        return FallbackMxf(dcpFolder);
    }

    /// <summary>
    /// Resolves every Reel's picture UUID to its MXF path, in reel order. Reels whose picture
    /// asset can't be resolved to an existing file are skipped.
    /// </summary>
    public static IReadOnlyList<string> FindAllPictureMxfs(string cplPath, string dcpFolder)
    {
        var result = new List<string>();
        try
        {
            var cplRaw = File.ReadAllText(cplPath);
            var cplDoc = XDocument.Parse(cplRaw);
            var root   = cplDoc.Root;
            if (root is null) return result;

            var reels = root.Descendants().Where(e => e.Name.LocalName == "Reel").ToList();
            if (reels.Count == 0) return result;

            foreach (var reel in reels)
            {
                var mainPic = reel.Descendants()
                                  .FirstOrDefault(e => e.Name.LocalName == "MainPicture")
                              ?? reel.Descendants()
                                     .FirstOrDefault(e => e.Name.LocalName == "MainStereoscopicPicture");
                if (mainPic is null) continue;

                var rawUuid = GetLocalText(mainPic, "Id");
                var targetUuid = rawUuid.StartsWith("urn:uuid:", StringComparison.OrdinalIgnoreCase)
                    ? rawUuid.Substring("urn:uuid:".Length)
                    : rawUuid;
                if (string.IsNullOrEmpty(targetUuid)) continue;

                var path = FindMxfPathByUuid(targetUuid, dcpFolder);
                // Reels whose picture cannot be resolved are skipped, so this list need not line
                // up with the reels.
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    result.Add(path);
            }
        }
        catch { /* any failure → empty list */ }
        return result;
    }

    /// <summary>
    /// Per-reel played lengths in ms: each reel's picture asset plays Duration frames if present,
    /// else IntrinsicDuration − EntryPoint (clamped ≥ 0), converted with the asset's own EditRate.
    /// Reels without a picture asset, or with an unusable length/edit rate, yield 0 so the list stays
    /// parallel to the reels.
    /// </summary>
    public static IReadOnlyList<long> FindAllReelDurationsMs(string cplPath)
    {
        var result = new List<long>();
        try
        {
            var cplRaw = File.ReadAllText(cplPath);
            var cplDoc = XDocument.Parse(cplRaw);
            var root   = cplDoc.Root;
            if (root is null) return result;

            var reels = root.Descendants().Where(e => e.Name.LocalName == "Reel").ToList();
            foreach (var reel in reels)
            {
                var pic = reel.Descendants().FirstOrDefault(e => e.Name.LocalName == "MainPicture")
                      ?? reel.Descendants().FirstOrDefault(e => e.Name.LocalName == "MainStereoscopicPicture");
                // Unlike FindAllPictureMxfs, every reel adds an entry here, keeping index i equal
                // to reel i.
                if (pic is null) { result.Add(0); continue; }    // reel without picture: keep count parallel

                long frames = PlayedFrames(pic);
                string editRate = GetLocalText(pic, "EditRate");
                // Each reel uses its own picture EditRate; a missing rate gives 0 ms rather than
                // the 24 fps default used for the composition.
                if (frames >= 0 && TryParseEditRateFps(editRate, out var fps) && fps > 0)
                {
                    // Math.Round default (to-even) rounding.
                    long ms = (long)Math.Round(frames * 1000.0 / fps, MidpointRounding.ToEven);
                    result.Add(ms);
                }
                else
                {
                    result.Add(0);
                }
            }
        }
        catch { /* any failure → empty list */ }
        return result;
    }

    // ============================================================
    //  Helpers
    // ============================================================

    /// <summary>
    /// Normalize a CPL <c>ScreenAspectRatio</c> string for display:
    /// "1.85"    → "1.85"      (already decimal)
    /// "2.39"    → "2.39"      (already decimal)
    /// "239 1000"→ "2.39"      (width:height → decimal)
    /// "16:9"    → "16:9"      (pass-through)
    /// "Unknown" → "Unknown"   (passthrough)
    /// Unparseable input is returned unchanged (after trim).
    /// </summary>
    private static string NormalizeAspectLabel(string sar)
    {
        var trimmed = sar.Trim();

        // Pattern: "NNN MM" — two whitespace-separated tokens.
        var parts = trimmed.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        // Example: "239 100" is 2.39 and "1998 1080" is "1.85"; zero or negative parts fall
        // through unchanged.
        if (parts.Length == 2
            && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var num)
            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var den)
            && num > 0 && den > 0)
        {
            var decimalAr = num / den;
            return decimalAr.ToString("0.00", CultureInfo.InvariantCulture);
        }

        // Plain "2.39" or "1.85" — already decimal, formatted to two places.
        if (parts.Length == 1 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var single)
            && single > 0)
        {
            return single.ToString("0.00", CultureInfo.InvariantCulture);
        }

        // "16:9" or anything else (colons, "Unknown", empty) — preserve.
        return trimmed;
    }

    /// <summary>
    /// Parses an edit rate string (e.g. "24000 1001" or "24") to fps; empty input yields false.
    /// </summary>
    private static bool TryParseEditRateFps(string? editRate, out double fps)
    {
        // Needed because ParseEditRate turns empty input into 24, while callers here must see "no
        // rate" as false.
        fps = string.IsNullOrWhiteSpace(editRate) ? 0d : ParseEditRate(editRate);
        return fps > 0d;
    }

    /// <summary>
    /// Find MXF path by asset UUID from ASSETMAP.
    /// </summary>
    private static string? FindMxfPathByUuid(string uuid, string dcpFolder)
    {
        return _FindMxfPathByUuidInternal(uuid, dcpFolder);
    }

    /// <summary>
    /// Maps a raw channel count to a human-readable surround label.
    /// Used as a fallback when no soundfield layout could be read from MainSoundConfiguration.
    /// </summary>
    public static string ChannelCountToLabel(int ch) => ch switch
    {
        12 => "7.1+4 (12 ch)",
        8  => "7.1 (8 ch)",
        6  => "5.1 (6 ch)",
        2  => "Stereo (2 ch)",
        1  => "Mono (1 ch)",
        _  => $"{ch} ch",
    };

    /// <summary>
    /// Maps the MainSoundConfiguration ChannelFormat + the channel map to a soundfield label.
    ///
    /// Returns null when <paramref name="symbol"/> is not a known layout. When the carried
    /// channels are exactly L/R or exactly C, the label names that use inside the layout
    /// (e.g. "Stereo in a 5.1 track (2 of 6 ch used)"); otherwise the plain layout label is returned.
    /// </summary>
    public static string? ChannelLayoutToLabel(string symbol, int channels, IReadOnlyList<string>? channelList)
    {
        var baseLabel = ChannelLayoutToLabel(symbol, channels);
        // The decoration needs both a known layout and a non-empty channel map.
        if (baseLabel is null || channelList is null || channelList.Count <= 0) return baseLabel;

        // Stereo and mono layouts are not decorated.
        var sym = (symbol ?? "").Trim().ToUpperInvariant();
        if (sym is "20" or "10") return baseLabel;

        // Normalize the carried channel set (filter to known soundfield designators,
        // case-normalize, dedup, ordinal sort).
        var canonicalCarried = channelList
            .Select(c => (c ?? "").Trim())
            .Where(c => SoundfieldChannels.Contains(c))
            .Select(c => c.ToUpperInvariant())
            .Distinct()
            .OrderBy(c => c, StringComparer.Ordinal)
            .ToArray();
        // The set is sorted ordinally, so "L","R" is compared in that order whatever the map's
        // order.
        string? carriedLabel = canonicalCarried.AsSpan().SequenceEqual(new[] { "L", "R" }) ? "Stereo"
            : canonicalCarried.AsSpan().SequenceEqual(new[] { "C" }) ? "Mono"
            : null;
        if (carriedLabel is null) return baseLabel;
        // Example: "5.1 (6 ch)" becomes "5.1", giving "Stereo in a 5.1 track (2 of 6 ch used)".
        var prefix = baseLabel.Split(" (", StringSplitOptions.None)[0];
        // The total is the raw map length, including duplicates and unknown symbols.
        return $"{carriedLabel} in a {prefix} track ({canonicalCarried.Length} of {channels} ch used)";
    }

    /// <summary>
    /// Maps the MainSoundConfiguration ChannelFormat symbol + channel count to a human-readable
    /// soundfield label. Returns null when the symbol isn't a known layout
    /// (caller falls back to a generic count).
    /// </summary>
    public static string? ChannelLayoutToLabel(string symbol, int channels)
    {
        var name = (symbol ?? "").Trim().ToUpperInvariant() switch
        {
            "51"  => "5.1",
            "71"  => "7.1",
            "SDS" => "7.1 SDDS",
            "61"  => "6.1",
            "20"  => "Stereo",
            "10"  => "Mono",
            _ => null,
        };
        if (name is null) return null;
        // A zero channel count, as when there is no channel map, gives the bare layout name.
        if (channels <= 0) return name;

        return $"{name} ({channels} ch)";
    }

    /// <summary>
    /// Best-effort sound MXF path resolver: first "pcm_*.mxf" in the DCP root, else the first
    /// *.mxf whose name contains "audio" or "sound", else the first CPL's first-reel MainSound
    /// asset resolved through the ASSETMAP.
    /// </summary>
    public static string? FindSoundMxfPath(string dcpFolder)
    {
        if (string.IsNullOrEmpty(dcpFolder) || !Directory.Exists(dcpFolder)) return null;
        // The file-name guesses run first, so a file named like a sound MXF wins over what the CPL
        // says.
        var direct = Directory.GetFiles(dcpFolder, "pcm_*.mxf", SearchOption.TopDirectoryOnly);
        if (direct.Length > 0) return direct[0];

        // Any MXF whose file name mentions audio or sound.
        var any = Directory.GetFiles(dcpFolder, "*.mxf", SearchOption.TopDirectoryOnly)
                           .FirstOrDefault(f => Path.GetFileName(f).Contains("audio", StringComparison.OrdinalIgnoreCase)
                                             || Path.GetFileName(f).Contains("sound", StringComparison.OrdinalIgnoreCase));
        if (any is not null) return any;

        // CPL is the authority: MainSound asset id
        try
        {
            var cpls = ParseAssetMap(dcpFolder).CplPaths;
            if (cpls.Count == 0) return null;
            var cplRoot = XDocument.Load(cpls[0]).Root;
            if (cplRoot is null) return null;
            // Unlike the other lookups, only the first Reel directly under ReelList is used here.
            var firstReel = cplRoot.Descendants().FirstOrDefault(e => e.Name.LocalName == "ReelList")?.Elements().FirstOrDefault(r => r.Name.LocalName == "Reel");
            if (firstReel is null) return null;
            var mainSound = firstReel.Descendants().FirstOrDefault(e => e.Name.LocalName == "MainSound");
            if (mainSound is null) return null;
            // This takes the first Id anywhere under MainSound, and the urn prefix is stripped
            // later by the lookup.
            var soundId = mainSound.Descendants().FirstOrDefault(e => e.Name.LocalName == "Id")?.Value;
            if (string.IsNullOrEmpty(soundId)) return null;
            return FindMxfPathByUuid(soundId, dcpFolder);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Resolves every Reel's MainSound UUID to its MXF path, in reel order. Reels whose sound
    /// asset can't be resolved to an existing file are skipped.
    /// </summary>
    public static IReadOnlyList<string> FindAllSoundMxfs(string cplPath, string dcpFolder)
    {
        var result = new List<string>();
        try
        {
            var cplRaw = File.ReadAllText(cplPath);
            var cplDoc = XDocument.Parse(cplRaw);
            var root = cplDoc.Root;
            if (root is null) return result;

            var reels = root.Descendants().Where(e => e.Name.LocalName == "Reel").ToList();
            if (reels.Count == 0) return result;

            foreach (var reel in reels)
            {
                var sound = reel.Descendants().FirstOrDefault(e => e.Name.LocalName == "MainSound");
                if (sound is null) continue;
                var soundId = sound.Descendants().FirstOrDefault(e => e.Name.LocalName == "Id")?.Value;
                if (string.IsNullOrEmpty(soundId)) continue;

                var rawUuid = soundId.StartsWith("urn:uuid:", StringComparison.OrdinalIgnoreCase)
                    ? soundId.Substring("urn:uuid:".Length)
                    : soundId;
                // Guards against an Id that was only the urn prefix.
                if (string.IsNullOrEmpty(rawUuid)) continue;

                var path = FindMxfPathByUuid(rawUuid, dcpFolder);
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    result.Add(path);
            }
        }
        catch { /* any failure → empty list */ }
        return result;
    }

    /// <summary>
    /// Folder-only overload: uses the first CPL the AssetMap references in the folder.
    /// </summary>
    public static IReadOnlyList<string> FindAllSoundMxfs(string dcpFolder)
    {
        var result = new List<string>();
        if (string.IsNullOrEmpty(dcpFolder) || !Directory.Exists(dcpFolder)) return result;
        try
        {
            var cpls = ParseAssetMap(dcpFolder).CplPaths;
            if (cpls.Count == 0) return result;
            // Only the first CPL found is used; other compositions in the folder are ignored.
            return FindAllSoundMxfs(cpls[0], dcpFolder);
        }
        catch { /* any failure → empty list */ }
        return result;
    }

    /// <summary>
    /// All caption / subtitle / open-caption timed-text resources of every CPL in the folder,
    /// in reel order, with their resolved file paths.
    /// </summary>
    public static IReadOnlyList<TimedTextResourceLocator> FindTimedTextResources(string dcpFolder)
    {
        if (string.IsNullOrEmpty(dcpFolder) || !Directory.Exists(dcpFolder))
            return Array.Empty<TimedTextResourceLocator>();

        var result = new List<TimedTextResourceLocator>();
        try
        {
            foreach (var cpl in ParseAssetMap(dcpFolder).CplPaths)
            {
                try
                {
                    // One bad CPL is skipped without losing resources already gathered from the
                    // others.
                    var root = XDocument.Load(cpl).Root;
                    if (root is null) continue;
                    var reels = root.Descendants().Where(e => e.Name.LocalName == "Reel").ToList();
                    // Reel numbers are 1-based and count every reel, including reels with no timed
                    // text.
                    var reelNumber = 0;
                    foreach (var reel in reels)
                    {
                        reelNumber++;
                        foreach (var el in reel.Descendants())
                        {
                            var kind = el.Name.LocalName switch
                            {
                                "MainSubtitle" or "Subtitle" => (TimedTextKind?)TimedTextKind.Subtitle,
                                "MainClosedCaption" or "ClosedCaption" or "ClosedSubtitle" => (TimedTextKind?)TimedTextKind.ClosedCaption,
                                "MainOpenCaption" or "OpenCaption" or "MainCaption" => (TimedTextKind?)TimedTextKind.OpenCaption,
                                _ => null,
                            };
                            if (kind is null) continue;
                            var language = GetLocalText(el, "Language");
                            if (string.IsNullOrWhiteSpace(language)) language = "??";
                            var assetId = GetLocalText(el, "Id");
                            // Entries with no asset Id or an unresolvable file are dropped, since
                            // a locator always holds a path.
                            if (string.IsNullOrWhiteSpace(assetId)) continue;
                            var annotation = GetLocalText(el, "AnnotationText");
                            var annotationStr = string.IsNullOrEmpty(annotation) ? null : annotation;
                            var path = FindMxfPathByUuid(assetId, dcpFolder);
                            if (path is null) continue;
                            result.Add(new TimedTextResourceLocator(kind.Value, reelNumber, language, assetId, annotationStr, path));
                        }
                    }
                }
                catch { /* unreadable CPL — skip */ }
            }
        }
        catch { /* unreadable asset map — empty list */ }
        return result;
    }

    /// <summary>
    /// Core implementation: find MXF path by asset UUID from ASSETMAP.
    /// </summary>
    private static string? _FindMxfPathByUuidInternal(string uuid, string dcpFolder)
    {
        // An empty Id never matches, so an asset map entry with no Id cannot be returned for it.
        if (string.IsNullOrWhiteSpace(uuid)) return null;

        // Strip urn:uuid: prefix if present
        var targetUuid = uuid.StartsWith("urn:uuid:", StringComparison.OrdinalIgnoreCase)
            ? uuid.Substring("urn:uuid:".Length)
            : uuid;

        var assetMapPath = FindDcpFile(dcpFolder, "ASSETMAP") ?? FindDcpFile(dcpFolder, "ASSETMAP.xml");
        if (assetMapPath is null || !File.Exists(assetMapPath))
            return null;

        try
        {
            var assetMapDoc = XDocument.Parse(File.ReadAllText(assetMapPath));
            var amRoot = assetMapDoc.Root;
            if (amRoot is null) return null;

            var assets = amRoot.Descendants().Where(e => e.Name.LocalName == "Asset").ToList();
            foreach (var asset in assets)
            {
                var assetUuid = GetLocalText(asset, "Id");
                var stripped = assetUuid.StartsWith("urn:uuid:", StringComparison.OrdinalIgnoreCase)
                    ? assetUuid.Substring("urn:uuid:".Length)
                    : assetUuid;

                if (stripped.Equals(targetUuid, StringComparison.OrdinalIgnoreCase))
                {
                    var path = GetLocalText(asset, "Path");
                    if (!string.IsNullOrEmpty(path))
                    {
                        var full = ResolveInFolder(dcpFolder, path);
                        // The first matching entry with a path decides: a missing file returns
                        // null without trying later entries.
                        return full is not null && File.Exists(full) ? full : null;
                    }
                }
            }
        }
        catch { /* fallback behavior */ }

        return null;
    }

    /// <summary>
    /// Per-reel picture / MainSound asset ids extracted from a CPL. Reels without a picture
    /// asset id are skipped; the index counts the emitted entries. The sound id is null when
    /// the reel has none.
    /// </summary>
    public static IReadOnlyList<ReelAssetRef> ExtractReelAssetRefs(string cplPath)
    {
        var result = new List<ReelAssetRef>();
        try
        {
            var cplDoc = XDocument.Parse(File.ReadAllText(cplPath));
            var root   = cplDoc.Root;
            if (root is null) return result;

            var reels = root.Descendants().Where(e => e.Name.LocalName == "Reel").ToList();
            int index = 0;
            foreach (var reel in reels)
            {
                // MainPicture or MainStereoscopicPicture anchors this reel.
                var pictureEl = PictureAssetOf(reel);
                if (pictureEl is not null)
                {
                    var rawPic = GetLocalText(pictureEl, "Id");
                    if (!string.IsNullOrWhiteSpace(rawPic))
                    {
                        var soundEl = reel.Descendants().FirstOrDefault(e => e.Name.LocalName == "MainSound");
                        // The sound Id is kept raw, with any urn prefix, as is the picture Id.
                        var rawSound = soundEl is null ? null : GetLocalText(soundEl, "Id");
                        if (string.IsNullOrWhiteSpace(rawSound)) rawSound = null;

                        result.Add(new ReelAssetRef(index, rawPic, rawSound));
                        // The index counts emitted entries only, so it differs from the reel
                        // position once a reel is skipped.
                        index++;
                    }
                }
            }
        }
        catch { /* any failure → empty list */ }
        return result;
    }

    /// <summary>
    /// Asset UUIDs (without "urn:uuid:") declared in this folder's AssetMap, expanded with every Asset of every
    /// local PKL listed in the AssetMap. Empty set if the folder/AssetMap can't be read.
    /// </summary>
    public static IReadOnlySet<string> DeclaredAssetIds(string dcpFolder)
    {
        static string Strip(string id)
            => id.StartsWith("urn:uuid:", StringComparison.OrdinalIgnoreCase) ? id.Substring("urn:uuid:".Length) : id;
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var amPath = FindDcpFile(dcpFolder, "ASSETMAP") ?? FindDcpFile(dcpFolder, "ASSETMAP.xml");
        if (amPath is null || !File.Exists(amPath)) return ids;
        try
        {
            var amRoot = XDocument.Parse(File.ReadAllText(amPath)).Root;
            if (amRoot is null) return ids;
            foreach (var asset in amRoot.Descendants().Where(e => e.Name.LocalName == "Asset"))
            {
                var selfId = Strip(GetLocalText(asset, "Id"));
                if (!string.IsNullOrWhiteSpace(selfId)) ids.Add(selfId);
                // Every AssetMap entry adds its own Id; only PKL entries add the ids they list.
                if (!GetLocalText(asset, "PackingList").Equals("true", StringComparison.OrdinalIgnoreCase)) continue;
                var path = GetLocalText(asset, "Path");
                if (string.IsNullOrEmpty(path)) continue;
                var pklPath = ResolveInFolder(dcpFolder, path);
                if (pklPath is null || !File.Exists(pklPath)) continue;
                try
                {
                    var pklRoot = XDocument.Parse(File.ReadAllText(pklPath)).Root;
                    if (pklRoot is null) continue;
                    foreach (var pklAsset in pklRoot.Descendants().Where(e => e.Name.LocalName == "Asset"))
                    {
                        var id = Strip(GetLocalText(pklAsset, "Id"));
                        if (!string.IsNullOrWhiteSpace(id)) ids.Add(id);
                    }
                }
                catch { /* unreadable PKL — skip */ }
            }
        }
        catch { /* unreadable AssetMap — empty set */ }
        return ids;
    }

    /// <summary>
    /// Builds a map of AssetUUID → absolute file path from the ASSETMAP, for files that exist.
    /// Falls back to an empty dictionary on any error.
    /// </summary>
    public static IReadOnlyDictionary<string, string> BuildAssetMap(string dcpFolder)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var amPath = FindDcpFile(dcpFolder, "ASSETMAP") ?? FindDcpFile(dcpFolder, "ASSETMAP.xml");
        if (amPath is null || !File.Exists(amPath)) return map;
        try
        {
            var amDoc = XDocument.Parse(File.ReadAllText(amPath));
            var amRoot = amDoc.Root;
            if (amRoot is null) return map;
            foreach (var asset in amRoot.Descendants().Where(e => e.Name.LocalName == "Asset"))
            {
                var uuid = GetLocalText(asset, "Id");
                if (uuid.StartsWith("urn:uuid:", StringComparison.OrdinalIgnoreCase))
                    uuid = uuid.Substring("urn:uuid:".Length);
                if (string.IsNullOrWhiteSpace(uuid)) continue;
                var relPath = GetLocalText(asset, "Path");
                if (string.IsNullOrEmpty(relPath)) continue;
                var fullPath = ResolveInFolder(dcpFolder, relPath);
                // A later entry with the same Id replaces an earlier one.
                if (fullPath is not null && File.Exists(fullPath)) map[uuid] = fullPath;
            }
        }
        catch { /* silently fall back */ }
        return map;
    }

    /// <summary>
    /// Reads every Asset entry from every PKL the AssetMap points at and resolves each one
    /// against the AssetMap's own Asset/Path entries. The PKL's <c>Size</c> element carries the
    /// declared per-file byte size. Silent fallback on any read/parse error.
    /// </summary>
    public static IReadOnlyList<PklAssetEntry> ReadPackingListAssets(string dcpFolder)
    {
        static string Strip(string id) => id.StartsWith("urn:uuid:", StringComparison.OrdinalIgnoreCase)
            ? id.Substring("urn:uuid:".Length)
            : id;

        var list = new List<PklAssetEntry>();
        var amPath = FindDcpFile(dcpFolder, "ASSETMAP") ?? FindDcpFile(dcpFolder, "ASSETMAP.xml");
        if (amPath is null || !File.Exists(amPath)) return list;

        try
        {
            var amDoc = XDocument.Parse(File.ReadAllText(amPath));
            var amRoot = amDoc.Root;
            if (amRoot is null) return list;

            // Index every AssetMap Asset/Id → its relative Path, and collect the PKL paths.
            var idToPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var pklPaths = new List<string>();
            foreach (var asset in amRoot.Descendants().Where(e => e.Name.LocalName == "Asset"))
            {
                var id = Strip(GetLocalText(asset, "Id"));
                var path = GetLocalText(asset, "Path");
                if (string.IsNullOrWhiteSpace(id) || string.IsNullOrEmpty(path)) continue;
                // Example: id "abc" with path "pkl.xml" keeps only the last Path seen for that Id.
                idToPath[id] = path;

                if (GetLocalText(asset, "PackingList").Equals("true", StringComparison.OrdinalIgnoreCase))
                    pklPaths.Add(path);
            }

            foreach (var pklRel in pklPaths)
            {
                var pklPath = ResolveInFolder(dcpFolder, pklRel);
                if (pklPath is null || !File.Exists(pklPath)) continue;

                try
                {
                    var pklDoc = XDocument.Parse(File.ReadAllText(pklPath));
                    var pklRoot = pklDoc.Root;
                    if (pklRoot is null) continue;

                    foreach (var asset in pklRoot.Descendants().Where(e => e.Name.LocalName == "Asset"))
                    {
                        var id = Strip(GetLocalText(asset, "Id"));
                        if (string.IsNullOrWhiteSpace(id)) continue;

                        var sizeRaw = GetLocalText(asset, "Size");
                        // NumberStyles.None rejects signs, spaces and separators, so "1,024" or
                        // "-5" gives a null size.
                        long? size = long.TryParse(sizeRaw, NumberStyles.None, CultureInfo.InvariantCulture, out var parsedSize)
                            ? parsedSize
                            : null;

                        var type = GetLocalText(asset, "Type").Trim();
                        var hash = GetLocalText(asset, "Hash").Trim();
                        var origName = GetLocalText(asset, "OriginalFileName").Trim();
                        // A PKL asset missing from the AssetMap is still listed, with no path and
                        // not resolved.
                        var pathRel = idToPath.TryGetValue(id, out var rel) ? rel : null;
                        var fullPath = pathRel is null ? null : ResolveInFolder(dcpFolder, pathRel);
                        var resolved = fullPath is not null && File.Exists(fullPath);

                        list.Add(new PklAssetEntry(
                            PklFile: Path.GetFileName(pklRel),
                            Id: id,
                            Type: string.IsNullOrEmpty(type) ? null : type,
                            Size: size,
                            Hash: string.IsNullOrEmpty(hash) ? null : hash,
                            OriginalFileName: string.IsNullOrEmpty(origName) ? null : origName,
                            AssetMapPath: pathRel,
                            FullPath: fullPath,
                            Exists: resolved));
                    }
                }
                catch { /* one bad PKL shouldn't nuke the rest */ }
            }
        }
        catch { /* silently fall back to empty */ }

        return list;
    }

    /// <summary>
    /// Reads the signature part of a CPL/PKL: document type and id, the Signer's X509 subject/issuer/serial,
    /// the signature method algorithm and the embedded certificates. Any read/parse failure →
    /// <c>Present=false</c> with empty fields.
    /// </summary>
    public static SignedDocument ReadSignedDocument(string path)
    {
        static string Strip(string id)
            => id.StartsWith("urn:uuid:", StringComparison.OrdinalIgnoreCase) ? id.Substring("urn:uuid:".Length) : id;

        var file = Path.GetFileName(path);
        try
        {
            var root = XDocument.Parse(File.ReadAllText(path)).Root;
            if (root is null) return new SignedDocument(file, "", "", false, null, null, null, null, Array.Empty<string>(), false);
            // Any other root name is reported as the type unchanged.
            var docType = root.Name.LocalName switch { "CompositionPlaylist" => "CPL", "PackingList" => "PKL", var s => s };

            var idEl = root.Elements().FirstOrDefault(e => e.Name.LocalName == "Id");
            // Only a direct child Id counts, so asset ids deeper in the document are not taken for
            // the document's id.
            var id = Strip(idEl?.Value.Trim() ?? "");
            // Top-level Signer: X509IssuerName/SerialNumber/SubjectName are found among its descendants.
            var sigEl = root.Elements().FirstOrDefault(e => e.Name.LocalName == "Signer");
            // Top-level <Signature> block.
            var sigBlock = root.Elements().FirstOrDefault(e => e.Name.LocalName == "Signature");
            var method = sigBlock?.Descendants().FirstOrDefault(e => e.Name.LocalName == "SignatureMethod")
                ?.Attribute("Algorithm")?.Value;
            var certs = sigBlock is null ? new List<string>() : sigBlock.Descendants()
                .Where(e => e.Name.LocalName == "X509Certificate")
                .Select(e => new string(e.Value.Where(c => !char.IsWhiteSpace(c)).ToArray()))
                .Where(s => s.Length > 0).ToList();

            return new SignedDocument(
                FileName: file, Kind: docType, Id: id, Signed: sigBlock is not null,
                SignerSubject: FindChild(sigEl, "X509SubjectName"),
                SignerIssuer: FindChild(sigEl, "X509IssuerName"),
                SignerSerial: FindChild(sigEl, "X509SerialNumber"),
                SignatureMethod: method, Certificates: certs, Readable: true);
        }
        catch { return new SignedDocument(file, "", "", false, null, null, null, null, Array.Empty<string>(), false); }
    }

    /// <summary>Fallback when the picture asset can't be resolved through the ASSETMAP.</summary>
    private static string? FallbackMxf(string dcpFolder)
    {
        try
        {
            var mxfs = Directory.GetFiles(dcpFolder, "*.mxf", SearchOption.TopDirectoryOnly);
            var picMxf = mxfs.FirstOrDefault(f =>
                Path.GetFileName(f).Contains("picture", StringComparison.OrdinalIgnoreCase));
            // A name containing "picture" is preferred, else the first MXF in enumeration order.
            return picMxf ?? (mxfs.Length > 0 ? mxfs[0] : null);
        }
        catch { return null; }
    }

    /// <summary>
    /// Combines an ASSETMAP/PKL relative path with the DCP folder; null when the result lies outside it.
    /// </summary>
    private static string? ResolveInFolder(string dcpFolder, string relPath)
    {
        try
        {
            var combined = Path.Combine(dcpFolder, relPath);
            // An empty folder string is treated as the current directory, so the containment check
            // still has a base to compare against.
            var baseFull = Path.GetFullPath(string.IsNullOrEmpty(dcpFolder) ? "." : dcpFolder);
            var rel = Path.GetRelativePath(baseFull, Path.GetFullPath(combined));
            // A path that climbs out of the DCP folder, such as "../x.mxf", resolves to a relative
            // path of ".." or one starting with "../", and a path on another drive comes back
            // rooted; all of these yield null so ASSETMAP and PKL entries can only name files
            // inside the folder.
            if (rel == ".." || rel.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                || Path.IsPathRooted(rel))
                return null;
            // The combined path is returned as given rather than fully normalised; only the
            // containment decision uses the full paths.
            return combined;
        }
        catch { return null; }
    }

    private static string? FindDcpFile(string folder, string filename)
    {
        try
        {
            // Only the top level of the folder is searched, and the name match ignores case.
            return Directory.GetFiles(folder)
                            .FirstOrDefault(f => Path.GetFileName(f)
                                .Equals(filename, StringComparison.OrdinalIgnoreCase));
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns the text content of the first descendant element whose local name matches,
    /// ignoring namespace prefix. Works for both SMPTE and Interop XML namespaces.
    /// </summary>
    private static string GetLocalText(XContainer root, string localName)
    {
        var el = root.Descendants()
                     .FirstOrDefault(e => e.Name.LocalName == localName);
        // The first match is anywhere below the element, so a nested element of the same name can
        // be returned.
        return el?.Value ?? string.Empty;
    }

    /// <summary>
    /// Picture asset element within a reel: MainPicture, else MainStereoscopicPicture.
    /// </summary>
    private static XElement? PictureAssetOf(XElement reel)
    {
        var assetEl = reel.Descendants().FirstOrDefault(e => e.Name.LocalName == "MainPicture");
        if (assetEl is null)
        {
            assetEl = reel.Descendants().FirstOrDefault(e => e.Name.LocalName == "MainStereoscopicPicture");
        }
        return assetEl;
    }

    /// <summary>
    /// Number of frames a reel actually plays, from its asset element. The essence can be longer
    /// than the reel's slice, so:
    ///   - `Duration` PRESENT (≥ 0) → played frames = Duration
    ///   - `Duration` ABSENT  → played frames = max(0, IntrinsicDuration − EntryPoint)
    /// Returns -1 when neither Duration nor IntrinsicDuration is parseable.
    /// </summary>
    private static long PlayedFrames(XElement asset)
    {
        var ic = CultureInfo.InvariantCulture;
        const NumberStyles ns = NumberStyles.Integer;
        // A present but negative Duration is treated as absent.
        if (long.TryParse(GetLocalText(asset, "Duration"), ns, ic, out var d) && d >= 0)
            return d;
        if (!long.TryParse(GetLocalText(asset, "IntrinsicDuration"), ns, ic, out var intrinsic)) return -1L;
        // A missing or negative EntryPoint counts as 0. Example: IntrinsicDuration 2400 with
        // EntryPoint 240 gives 2160 frames.
        long entry = long.TryParse(GetLocalText(asset, "EntryPoint"), ns, ic, out var e) && e > 0 ? e : 0L;
        return Math.Max(0L, intrinsic - entry);
    }

    /// <summary>
    /// Parse edit rate string: &quot;24000 1001&quot;, &quot;24/1&quot; or &quot;24&quot; — returns fps as double.
    /// Falls back to 24.0 when the numerator is missing, unparseable or not positive; an unusable
    /// denominator is ignored.
    /// </summary>
    private static double ParseEditRate(string editRateStr)
    {
        var parts = editRateStr.Split(new[] { ' ', '\t', '/' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return 24.0;

        var ic = CultureInfo.InvariantCulture;
        const NumberStyles floatStyle = NumberStyles.Float;
        // Example: "24000 1001" gives about 23.976, "25/1" gives 25.
        if (!double.TryParse(parts[0], floatStyle, ic, out var numerator) || numerator <= 0) return 24.0;

        // A zero or unparseable denominator is ignored, so "24 0" gives 24.
        if (parts.Length >= 2 && double.TryParse(parts[1], floatStyle, ic, out var denominator) && denominator > 0)
            return numerator / denominator;

        return numerator;
    }

    /// <summary>
    /// Format duration as HH:MM:SS:FF string.
    /// </summary>
    private static string FormatDurationDisplay(double durationMs, double fps)
    {
        // Zero length or rate gives an all-zero timecode instead of calling the helper.
        if (durationMs <= 0 || fps <= 0) return "00:00:00:00";

        // Round to nearest-frame then convert to HH:MM:SS:FF via the shared helper.
        return SmpteTimecode.FromSeconds(durationMs / 1000.0, fps);
    }

    // Known soundfield channel designators. ChannelLayoutToLabel keeps only these when
    // enumerating the channels carried in a MainSoundConfiguration channel map.
    private static readonly HashSet<string> SoundfieldChannels = new(StringComparer.OrdinalIgnoreCase)
    {
        "L", "R", "C", "LFE", "Ls", "Rs", "Lss", "Rss", "Lrs", "Rrs", "Lc", "Rc", "Cs",
    };

    internal static string? FindChild(XElement? scope, string local)
    {
        // The value is trimmed, and an empty or missing element gives null.
        string? t = scope?.Descendants().FirstOrDefault(e => e.Name.LocalName == local)?.Value.Trim();
        return !string.IsNullOrEmpty(t) ? t : null;
    }
}
