/*
 * Opens one reader per sound MXF path through the factory and stitches them into a single stream,
 * then resolves channel roles by the ISDCF DCP convention. A loudness layout is built from those
 * roles, and the stitched stream is measured once.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using SelreRa.Core.DCP;

namespace SelreRa.Core.Audio;

/// <summary>
/// Analyzes the PCM channels inside a DCP's sound MXF essence.
/// </summary>
public static class DcpAudioAnalysis
{
    /// <summary>Analyzes one or more sound MXF partitions by stitching their streams together.</summary>
    public static AudioAnalysis Analyze(
        IReadOnlyList<string> soundMxfPaths,
        Func<string, IPcmFrameReader> factory,
        IProgress<int>? progress = null,
        CancellationToken ct = default,
        Action<bool>? onYield = null)
    {
        if (soundMxfPaths == null || soundMxfPaths.Count == 0)
            throw new ArgumentException("No sound MXF paths to analyze.", nameof(soundMxfPaths));
        if (factory == null)
            throw new ArgumentNullException(nameof(factory));

        List<IPcmFrameReader>? readers = new List<IPcmFrameReader>(soundMxfPaths.Count);
        IPcmFrameReader reader;
        try
        {
            foreach (var path in soundMxfPaths)
                readers.Add(factory(path));
            reader = new StitchedPcmFrameReader(readers);
            // Clearing the list hands the opened readers to the stitched reader, so the catch
            // disposes them only when a factory call or the stitching throws.
            readers = null;
        }
        catch
        {
            if (readers != null)
                foreach (var opened in readers)
                    try { opened.Dispose(); } catch { }
            throw;
        }

        using (reader)
        {
            var ch = reader.ChannelCount;
            var roles = DcpChannelModel.Resolve(reader.ChannelLabels, ch, ChannelConvention.IsdcfDcp);
            var layout = BuildLoudnessLayout(roles, ch);
            return AudioMeasurement.Measure(reader, 0, 0, roles, layout, progress, ct, onYield).Analysis;
        }
    }

    private static LoudnessLayout BuildLoudnessLayout(IReadOnlyList<DcpChannel> roles, int ch)
    {
        var names = new List<string>();
        bool allNamed = true;
        foreach (var r in roles)
        {
            if (r.Provenance == ChannelProvenance.Ambiguous || r.Provenance == ChannelProvenance.Unknown)
                allNamed = false;
            if ((r.Kind == ChannelKind.Programme || r.Kind == ChannelKind.Lfe) && !string.IsNullOrWhiteSpace(r.Label))
                names.Add(r.Label!);
        }
        // Declared only if no channel is ambiguous or unknown and at least one programme or LFE
        // channel has a label.
        bool declared = allNamed && names.Count > 0;
        var lname = declared ? AudioBusModel.ConfigFor(names).Label : ch + "-channel (unlabeled)";
        // Unlabelled input falls back to the full channel count: eight unlabelled channels give
        // "8-channel (unlabeled)" and a count of 8.
        int lchannels = names.Count > 0 ? names.Count : ch;

        bool arithmeticErrors = lchannels > 6;
        // With that example the flag is false, since the layout is undeclared and there are more
        // than six channels.
        bool dlmPresentAndRequired = declared || ch <= 6;
        return new LoudnessLayout(lname, declared, arithmeticErrors, dlmPresentAndRequired);
    }
}
