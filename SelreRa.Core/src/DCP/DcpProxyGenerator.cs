/*
 * Turns the picture MXF reels of one composition into a single preview video. Each JPEG 2000 frame
 * is decoded to XYZ, converted to RGB24 or RGB48 and piped as raw video into an FFmpeg child
 * process, optionally beside a raw PCM file decoded from the sound reels. GenerateAsync drives the
 * whole run: ProxyFileFor derives a cache file name, ProxySidecar records decide reuse or
 * staleness, and OutputClaim stops two encodes in this process from writing the same paths. FFmpeg
 * writes to a partial file, which is committed under its real name only after FFmpeg exits
 * successfully. FindCurrent answers the cache lookup without encoding anything.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using SelreRa.Core.DCP.Decode;
using SelreRa.Core.Common;

namespace SelreRa.Core.DCP;

/// <summary>
/// Decodes Picture MXF reels via libopenjp2 and encodes a preview proxy via FFmpeg.
/// </summary>
public sealed class DcpProxyGenerator
{
    /// <summary>
    /// The proxy name marker that means 'unfinished'. Renamed away only once the
    /// encode has completed and flushed.
    /// </summary>
    public const string PartialMarker = ".partial";
    /// <summary>Factory for creating a per-call IMxfFrameReader (each call opens its own file handle).</summary>
    public Func<string, IMxfFrameReader>? MxfReaderFactory { get; set; }
    /// <summary>Builds the reader for a sound MXF.</summary>
    public Func<string, IPcmFrameReader>? PcmReaderFactory { get; set; }
    /// <summary>
    /// Codec, container and quality from the shared <see cref="EncodeRecipe"/> catalog.
    /// Null keeps the libx264 CRF 23 default.
    /// </summary>
    public EncodeRecipe? Recipe { get; set; }
    /// <summary>
    /// Extra video filters appended to the proxy's own scale filter; passed to FFmpeg as a filter script.
    /// </summary>
    public string? ExtraVideoFilters { get; set; }
    /// <summary>Overrides the computed output path (export encodes under a chosen file name).</summary>
    public string? OutputPathOverride { get; set; }
    /// <summary>Per-frame hook: called with each converted frame, its index, width and height before
    /// the frame is written to the encoder.</summary>
    public Func<byte[], int, int, int, byte[]>? FrameCompositor { get; set; }
    /// <summary>Rows the compositor adds below the decoded picture.</summary>
    public int FrameExtraRows { get; set; }
    /// <summary>Leader before the program: slate and black frames, with the same length of
    /// silence ahead of the audio.</summary>
    public PreRollSpec? PreRoll { get; set; }

    /// <summary>
    /// Decode to RGB48 (BT.1886) and encode tagged BT.709 instead of the RGB24 default.
    /// Ignored while extra video filters are set.
    /// </summary>
    public bool AccurateColor { get; set; }

    /// <summary>
    /// When extra filters are set, the filter-script branch replaces the accurate scale chain.
    /// Every colour choice below therefore reads this combined flag rather than AccurateColor
    /// itself, so the pixel format, name token and sidecar tag stay consistent with what FFmpeg is
    /// actually asked to do.
    /// </summary>
    private bool AccurateNow => AccurateColor && string.IsNullOrWhiteSpace(ExtraVideoFilters);

    private byte[] FrameBytes(XyzFrame xyz)
    {
        // The default path yields 3 bytes per pixel and the accurate path yields 6 (RGB48). The
        // pre-roll buffers, the worker memory budget and FFmpeg's -pixel_format all follow the
        // same 3-or-6 choice, so they must change together.
        if (!AccurateNow) return XyzColorConverter.ConvertToRgb(xyz);
        return XyzColorConverter.ConvertToRgb48(xyz, XyzColorConverter.Encoding.Bt1886);
    }

    /// <summary>Same frame as RGB24 for thumbnails.</summary>
    private byte[] ThumbRgb24(byte[] frame, int w, int h)
        => AccurateNow ? XyzColorConverter.Rgb48Bt1886ToRgb24(frame, w, h) : frame;

    /// <summary>Receives live encode-status lines; without a handler they go to the console.</summary>
    public Action<string>? Log { get; set; }

    /// <summary>
    /// Parallel decode workers. 0 = automatic (<see cref="AutoDecodeWorkers"/>); 1 = the
    /// one-frame-at-a-time path.
    /// </summary>
    public int DecodeWorkers { get; set; }

    /// <summary>Processor count minus two, clamped to 2..16.</summary>
    public static int AutoDecodeWorkers
        => Math.Clamp(Environment.ProcessorCount - 2, 2, 16);

    /// <summary>
    /// Hash every proxy frame as it is delivered (SHA-256) and log the digest.
    /// </summary>
    public bool HashFrames { get; set; }

    /// <summary>
    /// Pixel format for the AccurateNow path. MJPEG uses full-range yuvj420p.
    /// </summary>
    private string AccuratePixFmt => Recipe?.Encoder switch
    {
        "prores_videotoolbox" => Recipe!.EffectiveProResProfile() >= 4 ? "p416le" : "p216le",
        "mjpeg" => "yuvj420p",
        _ => "yuv420p",
    };
    /// <summary>
    /// MJPEG is paired with the full-range yuvj420p format, so its range tag is "pc". Every other
    /// encoder gets the limited "tv" range, both in the scale filter and in the -color_range tag.
    /// </summary>
    private string AccurateRange => Recipe?.Encoder == "mjpeg" ? "pc" : "tv";

    private void Say(string message)
    {
        // Status lines go to the host's handler when one is set; otherwise they go to standard
        // output.
        if (Log != null) Log(message); else Console.WriteLine(message);
    }

    /// <summary>
    /// Computes the cache path and the audio layout that will actually be used. It also returns the
    /// name parts GenerateAsync needs to rebuild the path if the audio prepass fails later. With
    /// say false, as FindCurrent calls it, the audio-downgrade warning is not printed.
    /// </summary>
    private ValueTuple<string, ProxyAudioLayout, string, long, string, string> ProxyFileFor(
        IReadOnlyList<string> picturePaths, string dcpFolderPath, int cplIndex, string proxyDir, int lowresLevel,
        IReadOnlyList<string>? soundMxfPaths, ProxyAudioLayout audioLayout, bool say)
    {
        // Uses the same temp-folder default as GenerateAsync, so both methods compute the same
        // name when proxyDir is empty.
        if (string.IsNullOrWhiteSpace(proxyDir))
            proxyDir = Path.Combine(Path.GetTempPath(), "dcp-validator-proxies");

        // Audio is kept only when a layout was requested, a PCM reader factory is wired and every
        // sound path exists on disk. A single missing reel drops audio for the whole proxy.
        var wantAudio = audioLayout != ProxyAudioLayout.None
            && PcmReaderFactory != null
            && soundMxfPaths is { Count: > 0 }
            && soundMxfPaths.All(File.Exists);

        var resolvedAudio = wantAudio ? audioLayout : ProxyAudioLayout.None;
        if (say && audioLayout != ProxyAudioLayout.None && !wantAudio)
            Say($"[DcpProxyGenerator] audio requested ({audioLayout}) but " +
                $"{(PcmReaderFactory == null ? "no PCM reader is wired" : "no sound MXF is present/readable")}" +
                "; encoding video-only.");

        // The audio variant is part of the file name, so a 5.1 proxy, a stereo proxy and a silent
        // proxy of the same composition are cached as separate files.
        var audioVariant = resolvedAudio switch
        {
            ProxyAudioLayout.Multichannel51 => "s51",
            ProxyAudioLayout.LoRoStereo => "lr",
            _ => "none",
        };

        // The recipe's cache token is folded into the name so two different bakes never share a file.
        var folderHash = Math.Abs((long)Djb2Hash(dcpFolderPath));
        // Without a recipe the token is empty, so the name carries no recipe part at all.
        var recipeToken = Recipe == null ? "" : Recipe.CacheToken() + "_";
        // The accurate-colour path adds its own token, so RGB48/BT.709 proxies and default RGB24
        // proxies never share a cache file.
        if (AccurateNow)
            recipeToken += "c1886_";
        // Only a recipe whose container is "mov" produces .mov. Everything else, including no
        // recipe, produces .mp4, which later also gets the faststart flag.
        var recipeExt = Recipe != null && Recipe.Container == "mov" ? ".mov" : ".mp4";
        // Example: folder hash 12345, composition 0, level 2, no audio, no recipe and default
        // colour give "12345_0_2_none_mr.mp4". The hash is widened to long before Math.Abs, so
        // even the most negative int hash yields a positive prefix.
        return (Path.Combine(proxyDir,
            $"{folderHash}_{cplIndex}_{lowresLevel}_{audioVariant}_{recipeToken}mr{recipeExt}"),
            resolvedAudio, audioVariant, folderHash, recipeToken, recipeExt);
    }

    /// <summary>
    /// The finished, non-stale proxy for these inputs, or null.
    /// </summary>
    public string? FindCurrent(IReadOnlyList<string> picturePaths, string dcpFolderPath,
        int cplIndex = 0, string proxyDir = "", int lowresLevel = 2,
        IReadOnlyList<string>? soundMxfPaths = null,
        ProxyAudioLayout audioLayout = ProxyAudioLayout.None)
    {
        // Export mode has no cache, so it always reports nothing. A proxy counts as current when
        // it is finished (not partial, not empty, with a sidecar) and its sidecar's source check
        // does not report Stale; any other CheckSource result is treated as current.
        if (picturePaths == null || picturePaths.Count == 0 || !string.IsNullOrWhiteSpace(OutputPathOverride)) return null;
        var (proxyFile, _, _, _, _, _) = ProxyFileFor(
            picturePaths, dcpFolderPath, cplIndex, proxyDir, lowresLevel, soundMxfPaths, audioLayout, false);
        if (!IsFinishedProxy(proxyFile)) return null;
        var sidecar = ProxySidecar.Load(proxyFile);
        return sidecar?.CheckSource(out _) == ProxySourceState.Stale ? null : proxyFile;
    }

    /// <summary>
    /// Renders a compact review proxy from the DCP's Picture MXF reels.
    /// </summary>
    /// <param name="picturePaths">One or more picture MXF paths to stitch in order.</param>
    /// <param name="dcpFolderPath">Folder used to keep generated proxy filenames distinct per DCP.</param>
    /// <param name="cplIndex">Composition index used together with the folder path in the output filename.</param>
    /// <param name="proxyDir">Directory for proxy videos; created if needed (defaults to temp).</param>
    /// <param name="lowresLevel">JPEG2000 resolution level for decoding (2 = 2K, 1 = HD 1080).</param>
    /// <param name="progress">Optional percent progress.</param>
    public async Task<DcpProxyResult> GenerateAsync(
        IReadOnlyList<string> picturePaths,
        string dcpFolderPath,
        int cplIndex = 0,
        string proxyDir = "",
        int lowresLevel = 2,
        IProgress<int>? progress = null,
        IReadOnlyList<string>? soundMxfPaths = null,
        ProxyAudioLayout audioLayout = ProxyAudioLayout.None,
        string cplTitle = "",
        string cplUuid = "",
        CancellationToken ct = default,
        IProgress<ProxyFrameProgress>? frameProgress = null)
    {
        // Most problems come back as a failed DcpProxyResult carrying a message. Only a null
        // picture list throws.
        if (picturePaths == null)
            throw new ArgumentNullException(nameof(picturePaths));
        if (picturePaths.Count == 0)
            return new DcpProxyResult(false, null, "At least one picture MXF path is required.");

        // Audio is only muxed when the sound reels line up with the picture reels.
        if (soundMxfPaths != null && soundMxfPaths.Count > 0 && soundMxfPaths.Count != picturePaths.Count
            && audioLayout != ProxyAudioLayout.None)
            return new DcpProxyResult(false, null,
                $"Reel count mismatch: {picturePaths.Count} picture reels vs {soundMxfPaths.Count} sound reels. " +
                "SMPTE ST 429-7 requires equal picture and sound reel counts across a composition.");

        if (string.IsNullOrWhiteSpace(proxyDir))
            proxyDir = Path.Combine(Path.GetTempPath(), "dcp-validator-proxies");

        try
        {
            // The directory must exist before the claim, the temp PCM, the filter script and the
            // partial file are placed in it. A failure here is reported rather than thrown.
            Directory.CreateDirectory(proxyDir);
        }
        catch (Exception ex)
        {
            return new DcpProxyResult(false, null, $"Cannot create proxy directory '{proxyDir}': {ex.Message}");
        }

        var (proxyFile, proxyAudio, audioVariant, folderHash, recipeToken, recipeExt) = ProxyFileFor(
            picturePaths, dcpFolderPath, cplIndex, proxyDir, lowresLevel, soundMxfPaths, audioLayout, true);
        // In export mode, OutputPathOverride replaces the cached name. The reuse check and the
        // sidecar are skipped, and FFmpeg writes to a temp sibling of the chosen file instead of a
        // .partial name.
        var isExport = !string.IsNullOrWhiteSpace(OutputPathOverride);
        if (isExport)
        {
            proxyFile = OutputPathOverride!;
            var outDir = Path.GetDirectoryName(proxyFile);
            if (!string.IsNullOrEmpty(outDir))
            {
                try
                {
                    Directory.CreateDirectory(outDir);
                }
                catch (Exception ex)
                {
                    return new DcpProxyResult(false, null, $"Cannot create export directory '{outDir}': {ex.Message}");
                }
            }
        }
        // A file that exists without a sidecar is treated as unfinished and encoded again. Commit
        // replaces it at the end.
        if (!isExport && File.Exists(proxyFile) && !IsFinishedProxy(proxyFile))
            Say($"[DcpProxyGenerator] {Path.GetFileName(proxyFile)} has no proxy record beside it (an interrupted or unknown file); encoding it again.");

        // The sidecar's record decides whether an existing proxy may be reused.
        var sidecarStale = false;
        // An existing sidecar can still mark the proxy as stale, for example after the source
        // reels change. In that case the proxy is re-encoded instead of reused.
        if (!isExport && IsFinishedProxy(proxyFile))
        {
            var sidecar = ProxySidecar.Load(proxyFile);
            if (sidecar != null && sidecar.CheckSource(out var staleWhy) == ProxySourceState.Stale)
            {
                sidecarStale = true;
                Say($"[DcpProxyGenerator] {Path.GetFileName(proxyFile)} is stale ({staleWhy}); encoding it again.");
            }
        }

        // This is the reuse path. UpgradeLegacy is given the picture paths to bring an older
        // sidecar up to date. Progress jumps straight to 100, and the result carries an extra true
        // flag that the encoding paths never pass.
        if (!isExport && !sidecarStale && IsFinishedProxy(proxyFile))
        {
            ProxySidecar.UpgradeLegacy(proxyFile, picturePaths, Say);
            progress?.Report(100);
            return new DcpProxyResult(true, proxyFile, null, true);
        }

        // Only one encode may write a given output at a time.
        using var claim = OutputClaim.TryTake(proxyFile);
        // The claim lives until the method returns (using), and later steps add the temp PCM,
        // filter script and partial file to it. A second concurrent call for the same output fails
        // at once rather than waiting.
        if (claim == null)
            return new DcpProxyResult(false, null,
                $"Another encode is already writing this proxy ({Path.GetFileName(proxyFile)}). Wait for it to finish.");

        // This check comes after the claim. The early return still releases the claim through its
        // using declaration.
        if (MxfReaderFactory == null)
            return new DcpProxyResult(false, null, "DcpProxyGenerator.MxfReaderFactory is not set. The host wires it at startup -- check App.axaml.cs (SelreRa.DCP.Host.Avalonia).");

        if (Recipe != null)
        {
            // The recipe's own validation runs first. The FFmpeg encoder inventory is consulted
            // only when the recipe itself reports no problem.
            var recipeProblem = Recipe.Problem() ?? EncoderInventory.Missing(FFmpegPath, Recipe);
            if (recipeProblem != null)
                return new DcpProxyResult(false, null, recipeProblem);
        }

        // Each decode worker opens its own stitched reader over all reels.
        IMxfFrameReader OpenStitchedReader()
        {
            // Each call opens fresh readers for every reel. If any factory call throws, the
            // readers already opened are disposed before the rethrow, so a worker that fails to
            // start leaves no file handles open.
            var list = new List<IMxfFrameReader>(picturePaths.Count);
            try
            {
                foreach (var p in picturePaths)
                    list.Add(MxfReaderFactory(p));
                return new StitchedMxfFrameReader(list);
            }
            catch
            {
                foreach (var r in list) { try { r.Dispose(); } catch { } }
                throw;
            }
        }

        // A composition spans several reels, each its own MXF; one logical reader concatenates them.
        IMxfFrameReader mxfReader;
        try
        {
            // This reader serves the first-frame probe and the one-worker path. Parallel workers
            // open their own readers through OpenStitchedReader.
            List<IMxfFrameReader>? readers = new List<IMxfFrameReader>(picturePaths.Count);
            try
            {
                foreach (var p in picturePaths)
                    readers.Add(MxfReaderFactory(p));
                mxfReader = new StitchedMxfFrameReader(readers);
                // Setting the list to null records that the stitched reader now owns the per-reel
                // readers. The catch then disposes only readers that were never handed over.
                readers = null;
            }
            catch
            {
                if (readers != null)
                    foreach (var r in readers) { try { r.Dispose(); } catch { } }
                throw;
            }
        }
        catch (Exception ex)
        {
            return new DcpProxyResult(false, null, $"Failed to open MXF: {ex.Message}");
        }

        using (mxfReader)
        {
            var frameCount = mxfReader.FrameCount;
            var fps = mxfReader.EditRateFps;
            // Zero reported frames aborts the run. A non-positive edit rate falls back to 24 fps,
            // which then drives the -framerate value, the pre-roll frame counts and the leader
            // silence.
            if (frameCount <= 0)
                return new DcpProxyResult(false, null, "MXF reported 0 frames.");
            if (fps <= 0) fps = 24;

            // This decoder handles frame 0 and, on the one-worker path, every later frame.
            // Parallel workers create their own decoders.
            using var decoder = new OpenJpegDecoder();

            // Decode first frame for dimensions.
            int width, height;
            XyzFrame firstXyz;
            try
            {
                // Frame 0 is decoded once here to learn the output size. Its XYZ frame is kept and
                // written later as the first program frame, which is why both decode loops start
                // at index 1.
                var first = mxfReader.ReadFrame(0);
                firstXyz = decoder.Decode(first, lowresLevel);
                width = firstXyz.Width;
                height = firstXyz.Height;
            }
            catch (Exception ex)
            {
                return new DcpProxyResult(false, null, $"Failed to decode first frame: {ex.Message}");
            }

            // Optional audio prepass: decode all linked sound MXFs into a single
            // raw interleaved PCM temp file, then hand that to FFmpeg as a second
            // input. On failure the proxy falls back to video-only.
            string? tempPcmFile = null;
            string? tempFilterScript = null;
            int pcmChannels = 0, pcmBits = 0, pcmSampleRate = 0;
            if (proxyAudio != ProxyAudioLayout.None)
            {
                // A GUID in the temp PCM name keeps concurrent encodes of the same composition
                // from colliding. The file joins the claim and is deleted in the finally block.
                tempPcmFile = Path.Combine(proxyDir,
                    $"{folderHash}_{cplIndex}_{audioVariant}_{Guid.NewGuid():N}_temp.pcm");
                claim.Add(tempPcmFile);
                try
                {
                    // Silence equal to the pre-roll leader is written ahead of the program audio,
                    // so sound stays aligned with the slate and black frames. Without a pre-roll
                    // no silence is added.
                    DecodeAudioToPcmFile(soundMxfPaths!, PcmReaderFactory!, proxyAudio, tempPcmFile,
                        out pcmChannels, out pcmBits, out pcmSampleRate, ct, PreRoll?.SecondsAt(fps) ?? 0);
                }
                catch (Exception ex)
                {
                    // On failure, audio is dropped and the cache name is rebuilt with the "none"
                    // variant, so the cached file describes what it really contains. An export
                    // keeps its chosen path. The rebuilt name must also be claimed, and the run
                    // fails if another encode already holds it.
                    try { if (File.Exists(tempPcmFile)) File.Delete(tempPcmFile); } catch { }
                    tempPcmFile = null;
                    proxyAudio = ProxyAudioLayout.None;
                    audioVariant = "none";
                    if (!isExport)
                    {
                        proxyFile = Path.Combine(proxyDir,
                            $"{folderHash}_{cplIndex}_{lowresLevel}_{audioVariant}_{recipeToken}mr{recipeExt}");
                        if (!claim.Add(proxyFile))
                            return new DcpProxyResult(false, null,
                                $"Another encode is already writing this proxy ({Path.GetFileName(proxyFile)}). Wait for it to finish.");
                    }
                    Say($"[DcpProxyGenerator] audio mux failed, falling back to video-only: {ex.Message}");
                }
            }

            // FFmpeg args
            var args = new List<string> { "-hide_banner", "-nostats" };
            // The raw input size includes the compositor's extra rows, e.g. 2048x1080 with 40
            // extra rows is declared as "2048x1120". The frame rate is formatted with six decimals
            // in the invariant culture, e.g. 24 becomes "24.000000". Every frame written to stdin
            // must match this size exactly, because FFmpeg slices the raw stream by it.
            args.AddRange(["-f", "rawvideo", "-pixel_format", AccurateNow ? "rgb48le" : "rgb24",
                "-video_size", $"{width}x{height + FrameExtraRows}", "-framerate", fps.ToString("F6", CultureInfo.InvariantCulture)]);
            args.AddRange(SelreRa.Core.Common.FfmpegInputPolicy.Args("file,pipe"));
            // Video arrives on stdin as input 0. Audio, when present, is input 1, which the later
            // "-map 0:v -map 1:a" depends on.
            args.AddRange(["-i", "pipe:0"]);

            if (tempPcmFile != null)
            {
                // The prepass reports 16 bits for Lo/Ro stereo and the source depth for 5.1. It
                // rejects any depth other than 16, 24 or 32, so the s16le fallback here does not
                // arise from it.
                var sampleFormat = pcmBits switch {
                    16 => "s16le", 24 => "s24le", 32 => "s32le", _ => "s16le" };
                args.AddRange(["-f", sampleFormat, "-ar", pcmSampleRate.ToString(CultureInfo.InvariantCulture),
                    "-ac", pcmChannels.ToString(CultureInfo.InvariantCulture)]);
                args.AddRange(SelreRa.Core.Common.FfmpegInputPolicy.Args("file"));
                args.AddRange(["-i", tempPcmFile]);
            }

            string videoFilter;
            if (!string.IsNullOrWhiteSpace(ExtraVideoFilters))
            {
                // The filter-script path first rounds the size down to even numbers (e.g. 1999
                // wide becomes 1998), then appends the caller's filters. The script goes to a
                // uniquely named file in proxyDir that is claimed and deleted in the finally
                // block.
                var video = "scale=trunc(iw/2)*2:trunc(ih/2)*2," + ExtraVideoFilters!.Trim();
                tempFilterScript = Path.Combine(proxyDir, $"{folderHash}_{cplIndex}_export_{Guid.NewGuid():N}.filterscript");
                claim.Add(tempFilterScript);
                File.WriteAllText(tempFilterScript, video);
                args.AddRange(["-filter_script:v", tempFilterScript]);
            }
            else if (AccurateNow)
            {
                // Declares the RGB input as full range and converts with the BT.709 matrix into
                // the recipe-specific pixel format and range. The flags request accurate rounding
                // and full chroma interpolation for a reproducible conversion.
                args.AddRange(["-vf", "scale=trunc(iw/2)*2:trunc(ih/2)*2:in_range=full:out_range=" + AccurateRange +
                    ":out_color_matrix=bt709:flags=accurate_rnd+full_chroma_int+bitexact,format=" + AccuratePixFmt]);
            }
            else
            {
                // The default chain only forces even dimensions, which the 4:2:0 yuv420p output
                // needs.
                videoFilter = "scale=trunc(iw/2)*2:trunc(ih/2)*2";
                args.AddRange(["-vf", videoFilter]);
            }
            // Recipe or default encoder arguments are split on whitespace into separate
            // ArgumentList entries, so no single encoder argument may itself contain a space.
            args.AddRange((Recipe?.ToVideoArgs() ?? VideoEncoderArgs).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            // The accurate path reuses its recipe-specific format. Otherwise ProRes on
            // VideoToolbox gets 10-bit 4:2:2 and everything else gets 8-bit 4:2:0.
            var pixFmt = AccurateNow ? AccuratePixFmt : (Recipe?.Encoder == "prores_videotoolbox" ? "yuv422p10le" : "yuv420p");
            args.AddRange(["-pix_fmt", pixFmt]);
            // Tags the container with BT.709 primaries, transfer and matrix, plus the range that
            // matches the scale filter's out_range.
            if (AccurateNow)
                args.AddRange(["-colorspace", "bt709", "-color_primaries", "bt709", "-color_trc", "bt709",
                    "-color_range", AccurateRange]);
            // Also writes the BT.709 colour description into the ProRes bitstream itself, next to
            // the container-level tags.
            if (AccurateNow && Recipe?.Encoder == "prores_videotoolbox")
            {
                args.AddRange(["-bsf:v", "prores_metadata=color_primaries=bt709:color_trc=bt709:colorspace=bt709"]);
            }
            // For the two H.264 encoders, the same colour description is written into the H.264
            // bitstream through the h264_metadata filter.
            if (AccurateNow && Recipe?.Encoder is "h264_videotoolbox" or "libx264")
                args.AddRange(["-bsf:v",
                    "h264_metadata=colour_primaries=1:transfer_characteristics=1:matrix_coefficients=1"]);

            if (tempPcmFile != null)
            {
                // Resamples audio to 48 kHz. Only the 5.1 layout is forced to the 5.1(side)
                // channel layout and gets 384k AAC; stereo gets 256k.
                args.AddRange(["-map", "0:v", "-map", "1:a"]);
                var afilter = proxyAudio == ProxyAudioLayout.Multichannel51
                    ? "aresample=48000,aformat=channel_layouts=5.1(side)"
                    : "aresample=48000";
                var abitrate = proxyAudio == ProxyAudioLayout.Multichannel51 ? "384k" : "256k";
                args.AddRange(["-filter:a", afilter, "-c:a", "aac_at", "-b:a", abitrate]);
            }
            // For MP4 output, faststart moves the index to the front of the file so the proxy can
            // start playing before it is fully read.
            if (recipeExt == ".mp4") args.AddRange(["-movflags", "+faststart"]);
            args.Add("-y");
            // Encode to the partial path; it is committed under its real name only at the very
            // end, once FFmpeg has flushed and reported success.
            var partialFile = isExport ? SelreRa.Core.IO.SafeOutput.TempSiblingFor(proxyFile) : PartialPathFor(proxyFile);
            // A cached proxy encodes to "name.partial.ext"; an export uses SafeOutput's temp
            // sibling. The path is claimed, and "-y" lets FFmpeg overwrite any partial file left
            // by an interrupted run.
            claim.Add(partialFile);
            args.Add(partialFile);

            var startInfo = FfmpegStartInfo(FFmpegPath, args);

            Process? ffmpeg = null;
            try
            {
                try
                {
                    ffmpeg = Process.Start(startInfo) ?? throw new InvalidOperationException("FFmpeg process failed to start.");
                }
                catch (Exception ex)
                {
                    return new DcpProxyResult(false, null, $"Failed to start FFmpeg: {ex.Message}");
                }

                // On cancellation, the whole FFmpeg process tree is killed, which ends any pending
                // stdin write or exit wait. The registration is disposed when the try block ends.
                using var killOnCancel = ct.Register(() => { try { ffmpeg!.Kill(entireProcessTree: true); } catch { } });
                // Stderr is read continuously on a background task so its pipe buffer cannot fill
                // and stall FFmpeg while frames are being written. The task uses
                // CancellationToken.None so it keeps reading until FFmpeg closes the stream.
                var stderrTask = Task.Run(async () =>
                {
                    var sb = new StringBuilder();
                    string? line;
                    while ((line = await ffmpeg!.StandardError.ReadLineAsync()) != null)
                        sb.AppendLine(line);
                    return sb.ToString();
                }, CancellationToken.None);

                try
                {
                    Stopwatch? thumbClock = null;

                    // Leader frames are written before frame 0. The slate is rendered and the
                    // black buffer (all zero bytes) is sized at 3 or 6 bytes per pixel over height
                    // plus extra rows, matching the declared raw frame size. Leader frames are not
                    // hashed, composited or counted in progress.
                    if (PreRoll is { } pr0)
                    {
                        bool c0 = AccurateNow;
                        int h0 = height + FrameExtraRows;
                        byte[] card = pr0.RenderSlate(width, h0, c0 ? 6 : 3);
                        byte[] black = new byte[(long)width * h0 * (c0 ? 6 : 3)];
                        int nSlate = pr0.SlateFramesAt(fps);
                        int nBlack = pr0.BlackFramesAt(fps);
                        for (int i = 0; i < nSlate; i++)
                        {
                            ct.ThrowIfCancellationRequested();
                            await ffmpeg.StandardInput.BaseStream.WriteAsync(card, 0, card.Length, ct);
                        }
                        for (int i = 0; i < nBlack; i++)
                        {
                            ct.ThrowIfCancellationRequested();
                            await ffmpeg.StandardInput.BaseStream.WriteAsync(black, 0, black.Length, ct);
                        }
                        Say($"[DcpProxyGenerator] leader: {nSlate} slate + {nBlack} black frame(s) before the program");
                    }

                    // The already decoded frame 0 is converted, composited with index 0 and
                    // written first. Progress uses integer division, so 50 frames report 2 here
                    // and more than 100 frames report 0.
                    byte[] firstRgb = FrameBytes(firstXyz);
                    firstRgb = FrameCompositor?.Invoke(firstRgb, 0, width, height) ?? firstRgb;
                    await ffmpeg.StandardInput.BaseStream.WriteAsync(firstRgb, 0, firstRgb.Length, ct);
                    progress?.Report(100 / frameCount);
                    // Live-preview thumbnails are posted at most about once per second.
                    thumbClock = Stopwatch.StartNew();
                    // The first thumbnail is sent at once so the preview shows something
                    // immediately. Thumbnails are always built from RGB24, converting back from
                    // RGB48 on the accurate path.
                    frameProgress?.Report(new ProxyFrameProgress(
                        1, frameCount, partialFile,
                        ProxyThumb.FromRgb24(ThumbRgb24(firstRgb, width, height + FrameExtraRows), width, height + FrameExtraRows, 640)));

                    // Zero or a negative value selects the automatic count. For example, 12
                    // processors give 10 workers, and 4 processors give 2 because of the lower
                    // clamp.
                    var workers = DecodeWorkers <= 0 ? AutoDecodeWorkers : DecodeWorkers;
                    // The digest covers every program frame in output order, after compositing,
                    // starting with frame 0.
                    var hasher = HashFrames ? IncrementalHash.CreateHash(HashAlgorithmName.SHA256) : null;
                    hasher?.AppendData(firstRgb);
                    long tRead = 0, tDecode = 0, tConvert = 0, tWrite = 0;
                    long tWait = 0, yieldedMs = 0;
                    // The full-collection count is recorded so the summary line can report how
                    // many full GCs happened during the decode.
                    int gc2Before = GC.CollectionCount(2);

                    // Both decode paths write through this function, and only one caller awaits it
                    // at a time. That keeps frames in order and lets tWrite and the hasher work
                    // without locks. The compositor receives the frame index i and must return a
                    // buffer of the full declared frame size.
                    async Task WriteFrameAsync(int i, byte[] rgb)
                    {
                        if (FrameCompositor != null)
                            rgb = FrameCompositor(rgb, i, width, height);
                        hasher?.AppendData(rgb);
                        var t0w = Stopwatch.GetTimestamp();
                        await ffmpeg!.StandardInput.BaseStream.WriteAsync(rgb, 0, rgb.Length, ct);
                        tWrite += Stopwatch.GetTimestamp() - t0w;
                        // Progress is reported every 25th frame, e.g. i = 50 of 240 frames gives
                        // 51 * 100 / 240 = 21 percent. A thumbnail is attached only when at least
                        // one second has passed since the last one; otherwise the snapshot carries
                        // none.
                        if (i % 25 == 0)
                        {
                            progress?.Report((i + 1) * 100 / frameCount);
                            if (frameProgress != null)
                            {
                                ProxyThumb? thumb = null;
                                if (thumbClock!.ElapsedMilliseconds >= 1000)
                                {
                                    thumb = ProxyThumb.FromRgb24(ThumbRgb24(rgb, width, height + FrameExtraRows),
                                        width, height + FrameExtraRows, 640);
                                    thumbClock.Restart();
                                }
                                frameProgress.Report(new ProxyFrameProgress(i + 1, frameCount, partialFile, thumb));
                            }
                        }
                    }

                    // Converts a summed tick count into milliseconds per frame over the frameCount
                    // - 1 frames after frame 0. For example, 23,900,000 ticks at 10,000,000 ticks
                    // per second over 240 frames gives 2390 ms / 239 = 10 ms.
                    double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency / Math.Max(1, frameCount - 1);

                    var runClock = Stopwatch.StartNew();
                    if (workers <= 1)
                    {
                        // The one-worker path reads, decodes and converts each frame in turn on
                        // this task, timing each stage before handing the frame to the writer.
                        for (int i = 1; i < frameCount; i++)
                        {
                            ct.ThrowIfCancellationRequested();
                            var t0 = Stopwatch.GetTimestamp();
                            var bytes = mxfReader.ReadFrame(i);
                            var t1 = Stopwatch.GetTimestamp();
                            var xyz = decoder.Decode(bytes, lowresLevel);
                            var t2 = Stopwatch.GetTimestamp();
                            var rgb = FrameBytes(xyz);
                            var t3 = Stopwatch.GetTimestamp();
                            tRead += t1 - t0;
                            tDecode += t2 - t1;
                            tConvert += t3 - t2;
                            await WriteFrameAsync(i, rgb);
                        }
                    }
                    else
                    {
                        // Workers decode frames out of order into keyed slots; one writer drains
                        // them by frame number into stdin. The number of frames in flight is bounded
                        // by twice the worker count and a 1 GiB budget, capped at 64.
                        long frameBytes = (long)width * (height + FrameExtraRows) * (AccurateNow ? 6 : 3);
                        // Example: a 2048x1080 RGB24 frame takes 6,635,520 bytes, so the 1 GiB
                        // budget allows 161 frames. With 8 workers that gives min(16, 161) = 16,
                        // kept within 8..64. At RGB48 the budget allows 80 frames, so 16 workers
                        // get 32.
                        int cap = (int)Math.Clamp(
                            Math.Min(2L * workers, 1073741824L / Math.Max(1L, frameBytes)),
                            workers, 64L);
                        // Slots bound the frames that have been claimed but not yet written.
                        // Arrived counts finished frames so the writer can sleep until a worker
                        // delivers one.
                        using var slots = new SemaphoreSlim(cap, cap);
                        using var arrived = new SemaphoreSlim(0);
                        var ready = new ConcurrentDictionary<int, byte[]>();
                        // Linked to the caller's token, so a caller cancel and a worker failure
                        // both stop every worker through the same source.
                        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        Exception? workerError = null;
                        // Starts at 0 so the first Interlocked.Increment hands out frame 1; frame
                        // 0 has already been written.
                        int nextClaim = 0;

                        var tasks = new Task[workers];
                        for (int w = 0; w < workers; w++)
                        {
                            var worker = w;
                            tasks[w] = Task.Run(async () =>
                            {
                                try
                                {
                                    // Each worker owns its own stitched reader and decoder, so no
                                    // file handle or decoder state is shared between threads.
                                    using var reader = OpenStitchedReader();
                                    using var workerDecoder = new OpenJpegDecoder(1)
                                    {
                                        ReuseBuffers = true,
                                    };
                                    long myRead = 0, myDecode = 0, myConvert = 0;
                                    try
                                    {
                                        while (true)
                                        {
                                            // DecodeBudget may hold a worker back; the paused
                                            // milliseconds are added to yieldedMs for the summary
                                            // line.
                                            var pauseMs = await DecodeBudget.WaitForTurnAsync(worker, workers, stop.Token);
                                            if (pauseMs > 0)
                                                Interlocked.Add(ref yieldedMs, pauseMs);
                                            // A slot is taken before a frame number is claimed, so
                                            // at most cap frames exist between claim and write.
                                            await slots.WaitAsync(stop.Token);

                                            var n = Interlocked.Increment(ref nextClaim);
                                            // Past the last frame, the worker returns its slot and
                                            // exits. Every worker ends this way once the frame
                                            // numbers run out.
                                            if (n >= frameCount)
                                            {
                                                slots.Release();
                                                break;
                                            }

                                            var readStarted = Stopwatch.GetTimestamp();
                                            var bytes = reader.ReadFrame(n);
                                            var readEnded = Stopwatch.GetTimestamp();
                                            long decodeEnded, convertEnded;
                                            byte[] rgb;
                                            using (ThreadPrecedence.Register())
                                            {
                                                var xyz = workerDecoder.Decode(bytes, lowresLevel);
                                                decodeEnded = Stopwatch.GetTimestamp();
                                                rgb = FrameBytes(xyz);
                                                convertEnded = Stopwatch.GetTimestamp();
                                            }
                                            myRead += readEnded - readStarted;
                                            myDecode += decodeEnded - readEnded;
                                            myConvert += convertEnded - decodeEnded;

                                            // Frames are stored under their number before the
                                            // signal, so a writer woken by arrived can find the
                                            // frame it is waiting for.
                                            ready[n] = rgb;
                                            arrived.Release();
                                        }
                                    }
                                    finally
                                    {
                                        // Per-worker timings are added to the shared totals once,
                                        // on exit. The totals are therefore summed across workers,
                                        // not wall-clock time.
                                        Interlocked.Add(ref tRead, myRead);
                                        Interlocked.Add(ref tDecode, myDecode);
                                        Interlocked.Add(ref tConvert, myConvert);
                                    }
                                }
                                catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
                                catch (Exception ex)
                                {
                                    // Only the first error is kept. Cancelling stop halts the
                                    // other workers, and releasing arrived wakes the writer so it
                                    // notices the error instead of waiting forever.
                                    Interlocked.CompareExchange(ref workerError, ex, null);
                                    try { stop.Cancel(); } catch { }
                                    arrived.Release();
                                }
                            }, CancellationToken.None);
                        }

                        try
                        {
                            // The writer takes frames strictly in order from 1. Each signal on
                            // arrived may belong to a different frame, so the loop checks again
                            // for frame n and for a worker error before waiting.
                            for (int n = 1; n < frameCount; n++)
                            {
                                var tWait0 = Stopwatch.GetTimestamp();
                                byte[]? rgb;
                                while (!ready.TryRemove(n, out rgb))
                                {
                                    if (workerError != null)
                                        throw new InvalidOperationException($"Decoding frame {n} failed: {workerError.Message}", workerError);
                                    await arrived.WaitAsync(ct);
                                }
                                tWait += Stopwatch.GetTimestamp() - tWait0;
                                await WriteFrameAsync(n, rgb);
                                // The slot is returned only after the frame has been written, so
                                // the memory bound covers frames queued in the dictionary as well.
                                slots.Release();
                            }
                        }
                        finally
                        {
                            // Workers are stopped and awaited before the semaphores and the linked
                            // source are disposed at the end of this scope. Exceptions from the
                            // tasks are swallowed here because a worker's failure is already in
                            // workerError.
                            try { stop.Cancel(); } catch { }
                            try { await Task.WhenAll(tasks); } catch { }
                        }
                        // Catches an error a worker recorded after the writer had already written
                        // every frame.
                        if (workerError != null)
                            throw new InvalidOperationException($"Decoding failed: {workerError.Message}", workerError);
                    }
                    double decodeSeconds = runClock.Elapsed.TotalSeconds;
                    // The summary line counts only frames 1 onward, matching the Ms divisor. The
                    // writer-wait figure appears only for parallel runs, and the yielded time
                    // appears only when it is above zero.
                    Say($"[proxy] {(workers <= 1 ? "1 worker (one frame at a time)" : workers + " decode workers")}: {frameCount - 1} frames in {decodeSeconds:0.0} s = {(frameCount - 1) / Math.Max(0.001, decodeSeconds):0.0} fps " +
                        $"| ms/frame read {Ms(tRead):0.0} decode {Ms(tDecode):0.0} convert {Ms(tConvert):0.0} write {Ms(tWrite):0.0}" +
                        (workers > 1 ? $" writer-waited {Ms(tWait):0.0}" : "") +
                        (yieldedMs > 0 ? $" | yielded to playback {yieldedMs / 1000.0:0.0} worker-s" : "") +
                        $" | full GCs {GC.CollectionCount(2) - gc2Before}" +
                        (hasher != null ? $" | frames sha256 {Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant()}" : ""));
                    hasher?.Dispose();

                    // Closing stdin marks the end of input, so FFmpeg can flush its encoders and
                    // write the container trailer before exiting.
                    ffmpeg.StandardInput.Close();
                    await ffmpeg.WaitForExitAsync(ct);
                    await stderrTask;

                    // On a non-zero exit the partial file is deleted and the message keeps only
                    // the last 400 characters of stderr, prefixed with "...".
                    if (ffmpeg.ExitCode != 0)
                    {
                        CleanupPartialFile(partialFile);
                        var err = (await stderrTask).Trim();
                        return new DcpProxyResult(false, null,
                            $"FFmpeg exited with code {ffmpeg.ExitCode}. " + (err.Length > 400 ? "..." + err.Substring(err.Length - 400) : err));
                    }

                    // The partial file becomes the product ONLY now that FFmpeg has
                    // flushed its trailer and reported success.
                    try
                    {
                        // Only here does the finished partial file take the real name, so an
                        // interrupted run never leaves a file that looks complete.
                        SelreRa.Core.IO.SafeOutput.Commit(partialFile, proxyFile);
                    }
                    catch (Exception ex)
                    {
                        CleanupPartialFile(partialFile);
                        return new DcpProxyResult(false, null,
                            (isExport ? "The export was encoded but could not be put in place: "
                                      : "The proxy was encoded but could not be put in place: ") + ex.Message);
                    }
                    // Final snapshot with no thumbnail.
                    progress?.Report(100);
                    // The last snapshot reports the committed path and carries no thumbnail.
                    frameProgress?.Report(new ProxyFrameProgress(frameCount, frameCount, proxyFile, null));

                    // Sidecar write is best-effort and never gates a successful encode.
                    if (!isExport)
                    {
                        try
                        {
                            // Cheap source fingerprint: total picture size + newest mtime.
                            var fi = new FileInfo(picturePaths[0]);
                            // Fingerprint: the sizes of all picture reels that exist are summed,
                            // and the newest UTC write time is kept. Reels that cannot be read are
                            // skipped, and if none could be read the current time is stored
                            // instead.
                            long totalBytes = 0;
                            DateTime newestWrite = DateTime.MinValue;
                            foreach (var pp in picturePaths)
                            {
                                try { var pinfo = new FileInfo(pp); if (pinfo.Exists) { totalBytes += pinfo.Length; if (pinfo.LastWriteTimeUtc > newestWrite) newestWrite = pinfo.LastWriteTimeUtc; } }
                                catch { }
                            }
                            if (newestWrite == DateTime.MinValue) newestWrite = DateTime.UtcNow;
                            // The sidecar records the inputs, the output geometry, the encoder
                            // settings and all picture paths. The colour tag is
                            // "bt1886-rgb48-bt709" only on the accurate path and empty otherwise.
                            var sidecar = new ProxySidecar(
                                4, proxyFile, dcpFolderPath,
                                cplTitle, cplUuid, cplIndex,
                                lowresLevel, audioVariant,
                                picturePaths[0], totalBytes, newestWrite,
                                frameCount, fps, width, height, DateTime.UtcNow,
                                Recipe?.Encoder ?? "", Recipe != null ? Recipe.Quality : -1,
                                Recipe?.Purpose ?? "", Recipe?.ToVideoArgs() ?? VideoEncoderArgs,
                                picturePaths.ToArray(),
                                AccurateNow ? "bt1886-rgb48-bt709" : "");
                            // Warnings from the sidecar write go to the status log; they do not
                            // change the successful result.
                            sidecar.Write(w => Say($"[DcpProxyGenerator] sidecar warning: {w}"));
                        }
                        catch (Exception ex)
                        {
                            Say($"[DcpProxyGenerator] sidecar write skipped: {ex.Message}");
                        }
                    }

                    return new DcpProxyResult(true, proxyFile, null);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation kills FFmpeg and deletes the partial file, so no unfinished
                    // output remains under either name.
                    try { ffmpeg.Kill(entireProcessTree: true); } catch { }
                    CleanupPartialFile(partialFile);
                    return new DcpProxyResult(false, null, "Proxy generation was canceled.");
                }
                catch (Exception ex)
                {
                    // Keep the tail of FFmpeg's output with the failure reason.
                    string stderrSoFar = string.Empty;
                    // For other failures, stderr gets up to 250 ms to finish; only its last 600
                    // characters are appended to the reason.
                    try { if (stderrTask.Wait(TimeSpan.FromMilliseconds(250))) stderrSoFar = stderrTask.Result ?? string.Empty; } catch { }
                    try { ffmpeg.Kill(entireProcessTree: true); } catch { }
                    CleanupPartialFile(partialFile);
                    var reason = $"Proxy generation failed: {ex.Message}";
                    if (stderrSoFar.Length > 0)
                    {
                        int cut = Math.Max(0, stderrSoFar.Length - 600);
                        reason += " | ffmpeg: " + stderrSoFar.Substring(cut).Trim();
                    }
                    return new DcpProxyResult(false, null, reason);
                }
            }
            finally
            {
                // Runs on every exit from the encode: the process is disposed and the temp PCM and
                // filter script are deleted. The claim is released afterwards, when the method's
                // using declaration ends.
                ffmpeg?.Dispose();

                if (tempPcmFile != null)
                {
                    try
                    {
                        if (File.Exists(tempPcmFile)) File.Delete(tempPcmFile);
                    }
                    catch
                    {
                        // best-effort cleanup of the temp PCM
                    }
                }
                if (tempFilterScript != null)
                {
                    try
                    {
                        if (File.Exists(tempFilterScript)) File.Delete(tempFilterScript);
                    }
                    catch
                    {
                        // best-effort cleanup of the filter script
                    }
                }
            }
        }
    }

    /// <summary>Stable 31-multiplier string hash (Java String.hashCode equivalent).
    /// Not cryptographic — only used to give the output filename a deterministic
    /// prefix so re-running the same DCP + composition regenerates the same name.</summary>
    private static int Djb2Hash(string s)
    {
        // Example: "ab" gives 0 * 31 + 97 = 97, then 97 * 31 + 98 = 3105, since (hash << 5) - hash
        // is hash * 31.
        int hash = 0;
        foreach (char c in s)
            hash = (hash << 5) - hash + c;
        return hash;
    }

    /// <summary>Start info for every FFmpeg launch: stdin for the raw stream, stderr read for
    /// diagnostics, arguments passed through ArgumentList so paths need no quoting.</summary>
    public static ProcessStartInfo FfmpegStartInfo(string ffmpegPath, IEnumerable<string> args)
    {
        // Stdout is not redirected, because FFmpeg writes its result to a file. Stderr is
        // redirected and must be drained by the caller, as GenerateAsync does.
        var startInfo = new ProcessStartInfo(ffmpegPath)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = false,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var arg in args)
            startInfo.ArgumentList.Add(arg);
        return startInfo;
    }

    /// <summary>
    /// Both partial names, the cache .partial path and the export temp sibling, are removed through
    /// SafeOutput.
    /// </summary>
    private static void CleanupPartialFile(string path) => SelreRa.Core.IO.SafeOutput.Discard(path);

    /// <summary>
    /// The file an encode writes until it has finished.
    /// </summary>
    public static string PartialPathFor(string proxyFile)
        => Path.Combine(Path.GetDirectoryName(proxyFile) ?? "",
            Path.GetFileNameWithoutExtension(proxyFile) + PartialMarker + Path.GetExtension(proxyFile));

    /// <summary>
    /// Example: "x.partial.mp4" has the name "x.partial" without its extension, so it counts as
    /// partial. The comparison ignores case.
    /// </summary>
    public static bool IsPartialPath(string proxyFile)
        => Path.GetFileNameWithoutExtension(proxyFile).EndsWith(PartialMarker, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when the named proxy is finished: not partial, not empty, and with a sidecar beside it.
    /// </summary>
    public static bool IsFinishedProxy(string proxyFile)
    {
        try
        {
            // The checks run from cheap to costly: name, then size, then sidecar. Any exception
            // while checking counts as not finished.
            if (IsPartialPath(proxyFile)) return false;
            var fi = new FileInfo(proxyFile);
            if (!fi.Exists || fi.Length == 0) return false;
            return ProxySidecar.Load(proxyFile) is not null;
        }
        catch { return false; }
    }

    /// <summary>Writes <paramref name="seconds"/> of zeroed 16/24/32-bit PCM
    /// to the stream in 64 KiB chunks.</summary>
    internal static void WriteSilence(Stream fs, double seconds, int sampleRate, int channels, int bits)
    {
        // Example: 2 s at 48,000 Hz, 2 channels, 16 bits is 96,000 samples * 2 * 2 = 384,000
        // bytes, written as five 64 KiB chunks plus 56,320 bytes. A non-positive duration or
        // sample rate writes nothing.
        if (seconds <= 0 || sampleRate <= 0) return;
        long total = (long)Math.Round(seconds * sampleRate) * channels * (bits / 8);
        var zeros = new byte[64 * 1024];
        while (total > 0)
        {
            int n = (int)Math.Min(zeros.Length, total);
            fs.Write(zeros, 0, n);
            total -= n;
        }
    }

    private static void DecodeAudioToPcmFile(IReadOnlyList<string> soundMxfPaths,
        Func<string, IPcmFrameReader> factory, ProxyAudioLayout layout,
        string outFile, out int outChannels, out int outBitsForFfmpeg, out int outSampleRate,
        CancellationToken ct, double leadSilenceSeconds = 0)
    {
        // The per-reel readers belong to this list until the stitched reader takes them. Any
        // failure before that disposes the ones already opened.
        List<IPcmFrameReader>? pcmReaders = new List<IPcmFrameReader>(soundMxfPaths.Count);
        IPcmFrameReader stitched;
        try
        {
            foreach (var p in soundMxfPaths)
                pcmReaders.Add(factory(p));

            stitched = new StitchedPcmFrameReader(pcmReaders);
            pcmReaders = null;            // ownership moved to the stitched reader
        }
        catch
        {
            if (pcmReaders != null)
                foreach (var r in pcmReaders)
                    try { r.Dispose(); } catch { }
            throw;
        }
        using var pr = stitched;
        int sourceChannels = pr.ChannelCount;
        int bitsPerSample = pr.BitsPerSample;
        int sampleRate = pr.SampleRate;
        long totalSamples = pr.TotalSamples;

        // Non-positive channel count, sample rate or length is rejected, and so is any depth other
        // than 16, 24 or 32. GenerateAsync then falls back to video-only.
        if (sourceChannels <= 0 || sampleRate <= 0 || totalSamples <= 0)
            throw new InvalidOperationException(
                $"Audio MXF reports invalid metadata: ch={sourceChannels}, sr={sampleRate}, total={totalSamples}");

        switch (bitsPerSample)
        {
            case 16: case 24: case 32: break;
            default:
                throw new NotSupportedException($"Unsupported bit depth: {bitsPerSample}. Expected 16, 24, or 32.");
        }
        // The source sample rate is passed through unchanged; FFmpeg's aresample filter converts
        // it to 48 kHz later.
        outSampleRate = sampleRate;

        using var fs = new FileStream(outFile, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024);

        // For 5.1, the source samples are copied byte for byte with their own channel count and
        // depth, and FFmpeg maps them onto the 5.1(side) layout.
        if (layout == ProxyAudioLayout.Multichannel51)
        {
            outChannels = sourceChannels;
            outBitsForFfmpeg = bitsPerSample;
            WriteSilence(fs, leadSilenceSeconds, sampleRate, outChannels, outBitsForFfmpeg);
            long framesRead = 0;
            while (framesRead < totalSamples)
            {
                ct.ThrowIfCancellationRequested();
                // Audio is read in blocks of at most 48,000 sample frames, and cancellation is
                // checked between blocks.
                int chunk = (int)Math.Min(48000L, totalSamples - framesRead);
                byte[] raw = pr.ReadSamples(framesRead, chunk);
                fs.Write(raw, 0, raw.Length);
                framesRead += chunk;
            }
            return;
        }

        if (layout == ProxyAudioLayout.LoRoStereo)
        {
            // For Lo/Ro, the output is always 16-bit stereo, so the leader silence is sized for 2
            // channels at 16 bits whatever the source holds.
            outChannels = 2;
            outBitsForFfmpeg = 16;
            WriteSilence(fs, leadSilenceSeconds, sampleRate, outChannels, outBitsForFfmpeg);
            long framesRead = 0;
            while (framesRead < totalSamples)
            {
                ct.ThrowIfCancellationRequested();
                int chunk = (int)Math.Min(48000L, totalSamples - framesRead);
                byte[] raw = pr.ReadSamples(framesRead, chunk);
                byte[] stereo = DownmixToLoRo16(raw, chunk, sourceChannels, bitsPerSample);
                fs.Write(stereo, 0, stereo.Length);
                framesRead += chunk;
            }
            return;
        }

        // The out values are set only because C# requires it before the throw; callers never pass
        // None.
        outChannels = 0;
        outBitsForFfmpeg = 0;
        throw new InvalidOperationException("DecodeAudioToPcmFile called with layout None");
    }

    /// <summary>Reads signed-PCM samples of an arbitrary bit depth (16/24/32) and
    /// applies a Lo/Ro mix-down: left = L + C + Ls, right = R + C + Rs, with C and the
    /// surrounds folded at -3 dB; with 12 or more channels, channels 10 and 11 are also folded
    /// at -3 dB into left and right. Output is 16-bit signed little-endian interleaved -
    /// the format ffmpeg's -f s16le demuxer accepts.</summary>
    internal static byte[] DownmixToLoRo16(byte[] inBytes, int sampleCount, int inChannels, int bitsPerSample)
    {
        // The -3 dB gain 0.7071068 applies to the centre, the surrounds and channels 10 and 11.
        const float centreLfe = 0.7071068f; // -3 dB
        int bytesPerSample = bitsPerSample / 8;
        int inFrameBytes = inChannels * bytesPerSample;
        // The output holds 4 bytes per sample frame: two 16-bit channels.
        var output = new byte[sampleCount * 2 * 2];

        for (int i = 0; i < sampleCount; i++)
        {
            int srcBase = i * inFrameBytes;
            float l, r;

            // Six or more channels read indexes 0, 1, 2, 4 and 5 as L, R, C, Ls and Rs; index 3 is
            // never read.
            if (inChannels >= 6)
            {
                float fl = ReadSampleAsFloat(inBytes, srcBase + (0 * bytesPerSample), bitsPerSample);
                float fr = ReadSampleAsFloat(inBytes, srcBase + (1 * bytesPerSample), bitsPerSample);
                float c = ReadSampleAsFloat(inBytes, srcBase + (2 * bytesPerSample), bitsPerSample);
                float sl = ReadSampleAsFloat(inBytes, srcBase + (4 * bytesPerSample), bitsPerSample);
                float sr = ReadSampleAsFloat(inBytes, srcBase + (5 * bytesPerSample), bitsPerSample);
                l = fl + centreLfe * c + centreLfe * sl;
                r = fr + centreLfe * c + centreLfe * sr;
                if (inChannels >= 12)
                {
                    l += centreLfe * ReadSampleAsFloat(inBytes, srcBase + (10 * bytesPerSample), bitsPerSample);
                    r += centreLfe * ReadSampleAsFloat(inBytes, srcBase + (11 * bytesPerSample), bitsPerSample);
                }
            }
            else if (inChannels >= 2)
            {
                // With two to five channels, the first two channels pass straight through.
                l = ReadSampleAsFloat(inBytes, srcBase, bitsPerSample);
                r = ReadSampleAsFloat(inBytes, srcBase + bytesPerSample, bitsPerSample);
            }
            else
            {
                // A mono source is copied to both sides.
                l = r = ReadSampleAsFloat(inBytes, srcBase, bitsPerSample);
            }

            // Sums are clamped before conversion. For example, L = C = Ls = 0.5 gives 0.5 + 0.354
            // + 0.354 = 1.207, which is clamped to 1.0 and written as 32767.
            if (l > 1f) l = 1f; else if (l < -1f) l = -1f;
            if (r > 1f) r = 1f; else if (r < -1f) r = -1f;

            // Each value is scaled to a signed 16-bit sample and stored low byte first, left then
            // right.
            short sl_lvl = (short)(l * 32767f);
            short sr_lvl = (short)(r * 32767f);
            int o = i * 4;
            output[o + 0] = (byte)(sl_lvl & 0xFF);
            output[o + 1] = (byte)((sl_lvl >> 8) & 0xFF);
            output[o + 2] = (byte)(sr_lvl & 0xFF);
            output[o + 3] = (byte)((sr_lvl >> 8) & 0xFF);
        }

        return output;
    }

    /// <summary>
    /// Example at 16 bits: the bytes 0x00, 0x80 form the short -32768, which maps to -1.0. 32-bit
    /// samples are divided by 2^31 in the same way.
    /// </summary>
    private static float ReadSampleAsFloat(byte[] bytes, int byteOffset, int bitsPerSample) => bitsPerSample switch
    {
        16 => (short)(bytes[byteOffset] | (bytes[byteOffset + 1] << 8)) / 32768f,
        24 => ReadSigned24(bytes, byteOffset),
        32 => BitConverter.ToInt32(bytes, byteOffset) / 2147483648f,
        _ => throw new NotSupportedException($"Unsupported bits per sample: {bitsPerSample}"),
    };

    private static float ReadSigned24(byte[] b, int o)
    {
        // Example: the bytes 00 00 80 give 0x800000; the sign bit is set, so the upper byte is
        // filled in, giving -8388608 and then -1.0.
        int v = b[o] | (b[o + 1] << 8) | (b[o + 2] << 16);
        if ((v & 0x800000) != 0) v |= unchecked((int)0xFF000000);
        return v / 8388608f;
    }

    /// <summary>Path to FFmpeg executable.</summary>
    public string FFmpegPath { get; set; } = "ffmpeg";

    /// <summary>Encoder arguments used when no recipe is set.</summary>
    public string VideoEncoderArgs { get; set; } = "-c:v libx264 -preset ultrafast -crf 23";

    /// <summary>
    /// Process-wide claim on output paths, so two encodes never write the same file.
    /// </summary>
    public sealed class OutputClaim : IDisposable
    {
        /// <summary>
        /// This set is shared by every claim in the process and is also the lock object. It holds
        /// full paths compared without regard to case.
        /// </summary>
        private static readonly HashSet<string> Taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These are the full paths this claim added; Dispose releases exactly these.
        /// </summary>
        private readonly List<string> _mine = new List<string>();

        /// <summary>
        /// A claim can be created only through TryTake, so every claim starts out holding at least
        /// one path.
        /// </summary>
        private OutputClaim()
        {
        }

        public static OutputClaim? TryTake(string path)
        {
            var claim = new OutputClaim();
            // Returns null when another claim already holds the path; nothing is added in that
            // case.
            return claim.Add(path) ? claim : null;
        }

        public bool Add(string path)
        {
            // Paths are normalised first, so relative and absolute spellings of the same file
            // clash.
            var full = Path.GetFullPath(path);
            lock (Taken)
            {
                // Adding a path this claim already holds succeeds again without changing anything.
                // A path held by another claim fails.
                if (_mine.Contains(full)) return true;
                if (!Taken.Add(full)) return false;
                _mine.Add(full);
                return true;
            }
        }

        /// <summary>
        /// Releases every path this claim holds. A second Dispose finds the list empty and does
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            lock (Taken)
            {
                foreach (var p in _mine)
                    Taken.Remove(p);
                _mine.Clear();
            }
        }

        public static bool IsClaimed(string path)
        {
            string full;
            try
            {
                // A path that cannot be normalised is reported as not claimed.
                full = Path.GetFullPath(path);
            }
            catch
            {
                return false;
            }
            lock (Taken)
            {
                return Taken.Contains(full);
            }
        }

        public static bool AnyActive
        {
            get
            {
                lock (Taken)
                {
                    // True while any encode in the process holds at least one output path.
                    return Taken.Count > 0;
                }
            }
        }
    }
}
