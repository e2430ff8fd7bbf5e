using SelreRa.Asdcp;
using SelreRa.Core.DCP;
using SelreRa.Core.TimedText;
using SelreRa.Core.TimedText.Loaders;
using SelreRa.Avalonia.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SelreRa.DCP.Host.Avalonia;

/// <summary>
/// Loads every timed-text resource a DCP carries -- subtitle XML files and
/// SMPTE ST 428-7 MXF -- and parses it into <see cref="TimedTextTrack"/>s for
/// the playback preview.
///
/// The XML handed to the parser is written to a private temp file that is
/// deleted as soon as the parse completes, on every path.
/// </summary>
public static class TimedTextService
{
    public static async Task<IReadOnlyList<TimedTextTrack>> LoadAllAsync(
        string? dcpFolder, CancellationToken ct = default)
    {
        var tracks = new List<TimedTextTrack>();
        // A missing or empty folder yields an empty list rather than an exception.
        if (string.IsNullOrEmpty(dcpFolder) || !Directory.Exists(dcpFolder)) return tracks;

        IReadOnlyList<TimedTextResourceLocator> locators;
        try
        {
            // A failure to locate resources is treated as having no subtitles, not as a failed
            // package load.
            locators = DcpXmlParser.FindTimedTextResources(dcpFolder);
        }
        catch
        {
            return tracks;
        }

        if (locators.Count == 0) return tracks;

        foreach (var locator in locators)
        {
            // Cancellation is checked between files and, unlike per-file errors, propagates to the
            // caller.
            ct.ThrowIfCancellationRequested();
            try
            {
                // Each file is loaded on its own so one failure never drops the tracks already
                // gathered.
                var track = await LoadOneAsync(locator, ct).ConfigureAwait(false);
                if (track is not null) tracks.Add(track);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // A broken subtitle must never break the rest of the DCP load
                // -- skip it and note why.
                SessionLog.Write(
                    $"[tt] track skipped: {locator.ResourcePath} -- {ex.GetType().Name}: {ex.Message}");
            }
        }

        return tracks;
    }

    private static async Task<TimedTextTrack?> LoadOneAsync(
        TimedTextResourceLocator locator, CancellationToken ct)
    {
        string xml;
        bool smpte;
        Func<string, byte[]?> resolver;

        if (locator.ResourcePath.EndsWith(".mxf", StringComparison.OrdinalIgnoreCase))
        {
            // The native MXF read runs on the thread pool; the reader is disposed inside the
            // lambda once payload and resources are copied out.
            var (mxfXml, isSmpte, resources) = await Task.Run(() =>
            {
                using var reader = NativeSubtitleReader.Open(locator.ResourcePath);
                return (reader.XmlPayload ?? string.Empty,
                        reader.IsSmpte428,
                        ReadResources(reader, locator.ResourcePath));
            }, ct).ConfigureAwait(false);
            xml = mxfXml;
            smpte = isSmpte;
            // MXF fonts and images resolve from the resources read up front, since the reader is
            // already closed by the time the loader asks.
            resolver = reference => TimedTextFonts.FromMxfResources(resources, reference);
        }
        else if (locator.ResourcePath.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
        {
            xml = await File.ReadAllTextAsync(locator.ResourcePath, ct).ConfigureAwait(false);
            // An XML file counts as SMPTE when it mentions the 428-7 schema namespace; anything
            // else goes to the Interop loader.
            smpte = xml.Contains("smpte-ra.org/schemas/428-7", StringComparison.OrdinalIgnoreCase);
            // Fonts and images for XML are looked up beside the XML file itself.
            string dir = Path.GetDirectoryName(Path.GetFullPath(locator.ResourcePath)) ?? "";
            resolver = reference => TimedTextFonts.FromFileBesideXml(dir, reference);
        }
        else
        {
            // Anything else unrecognised: no parser, no track.
            return null;
        }

        // An MXF without an XML payload gives an empty string here and so produces no track.
        if (string.IsNullOrEmpty(xml)) return null;

        // The loaders own file I/O, so the payload goes into a private temp
        // file removed in the finally.
        string tempPath = Path.Combine(
            Path.GetTempPath(), $"selrera-tt-{Guid.NewGuid():N}.xml");
        try
        {
            // The payload is always written as UTF-8 bytes, whatever encoding the source declared.
            EncryptedSubtitleUnwrap.WritePrivateFile(tempPath, System.Text.Encoding.UTF8.GetBytes(xml));

            ITimedTextLoader loader = smpte
                ? new SmpteSubtitleXmlLoader { FontResolver = resolver, ImageResolver = resolver }
                : new InteropSubtitleXmlLoader { FontResolver = resolver, ImageResolver = resolver };

            return await loader.LoadAsync(tempPath, locator, ct).ConfigureAwait(false);
        }
        finally
        {
            // Deletion failures are swallowed so they cannot hide the parse result or exception.
            try { File.Delete(tempPath); }
            catch { /* best effort */ }
        }
    }

    /// <summary>
    /// Reads the MXF's ancillary resources keyed by their UUID. Resources with
    /// an unparsable id, no data or more than 32 MiB are skipped; a degenerate
    /// list just means those references stay unresolved.
    /// </summary>
    private static Dictionary<Guid, byte[]> ReadResources(NativeSubtitleReader reader, string mxfPath)
    {
        var store = new Dictionary<Guid, byte[]>();
        for (int i = 0; i < reader.ResourceCount; i++)
        {
            try
            {
                // Entries whose id does not parse as a Guid are silently skipped.
                if (!Guid.TryParse(reader.ResourceId(i), out Guid id)) continue;
                byte[] data = reader.ResourceData(i);
                // The limit is 32 × 1024 × 1024 = 33,554,432 bytes; a resource of exactly that
                // size is still kept.
                if (data.Length == 0 || data.Length > 32L * 1024 * 1024) continue;
                // A repeated id overwrites the earlier entry, so the last one read wins.
                store[id] = data;
            }
            catch (Exception ex)
            {
                // A single unreadable resource costs only its own references
                // -- never the whole track.
                SessionLog.Write(
                    $"[tt] resource {i} of {Path.GetFileName(mxfPath)} not read -- {ex.GetType().Name}: {ex.Message}");
            }
        }
        return store;
    }
}
