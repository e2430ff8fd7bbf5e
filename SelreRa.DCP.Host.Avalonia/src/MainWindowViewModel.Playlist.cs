/*
 * Manages the main window's show playlist. It adds DCP, black and test-pattern rows, reorders,
 * removes and clears them, saves and loads playlist files, and batch-encodes proxies. Every change
 * goes through PlaylistChanged, which marks the playlist dirty, recomputes the mixed-format
 * warning, raises the summary property notifications and schedules a debounced proxy-badge rescan.
 * A dropped folder first appears as a placeholder row that PreflightDcpItemAsync reads off-thread
 * and swaps for a full row, keeping its on-air state, its proxy state and the dirty flag.
 * WatchPlaylistItemEdits subscribes to every row so that edits renumber cues and bump
 * PlaylistVersion, and edits are refused while the show plays out.
 */
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SelreRa.Avalonia.Common;
using SelreRa.Core.DCP;
using SelreRa.Core.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SelreRa.DCP.Host.Avalonia;

/// <summary>Avalonia MVVM view model for the main window.</summary>
public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Runs after every playlist change. Pass edit false when the change is not a user edit, such
    /// as a placeholder swap or a file load, so the dirty flag is left for the caller to restore or
    /// reset.
    /// </summary>
    private void PlaylistChanged(bool edit = true)
    {
        if (edit)
        {
            PlaylistDirty = true;
        }

        RecomputeFormatFlags();
        OnPropertyChanged(nameof(HasPlaylist));
        OnPropertyChanged(nameof(PlaylistCount));
        OnPropertyChanged(nameof(PlaylistRuntimeDisplay));
        OnPropertyChanged(nameof(PlaylistSummary));
        // The rescan is started without awaiting it, so this returns at once and badges update
        // later.
        RefreshPlaylistProxyStatus();
    }

    /// <summary>Start a badge rescan now, with no debounce.</summary>
    public Task RefreshProxyBadgesAsync() => RefreshPlaylistProxyStatusAsync(0);

    /// <summary>Debounce the rescan — badges are advisory, so scanning every changed playlist row per keystroke only wastes IO.</summary>
    private void RefreshPlaylistProxyStatus() => _ = RefreshPlaylistProxyStatusAsync(ProxyBadgeDebounceMs);

    /// <summary>
    /// Each call takes a new generation number from _proxyBadgeGen. For example, two edits 10 ms
    /// apart take gens 5 and 6, and after its delay the first call sees 6 and drops out. A call
    /// with debounceMs 0 checks neither time and always writes its result.
    /// </summary>
    private async Task RefreshPlaylistProxyStatusAsync(int debounceMs)
    {
        int gen = ++_proxyBadgeGen;
        if (debounceMs > 0)
        {
            await Task.Delay(debounceMs);
            if (gen != _proxyBadgeGen)
            {
                return; // superseded by a later change — its refresh will land instead
            }
        }

        // The rows are snapshotted before any await, so the off-thread scan works on a fixed array
        // and statuses[i] lines up with items[i].
        PlaylistItem[] items = new PlaylistItem[Playlist.Count];
        Playlist.CopyTo(items, 0);
        PlaylistProxyQuery[] queries = new PlaylistProxyQuery[items.Length];
        for (int i = 0; i < items.Length; i++)
        {
            queries[i] = ProxyQueryFor(items[i]);
        }
        // The proxy folder and the active proxy path are read on the calling thread and then
        // captured by the scan lambda.
        string dir = ResolveProxyDir();
        string? active = _lastProxyPath;
        PlaylistItemProxyStatus[] statuses;
        try
        {
            // The scan runs off the UI thread. Any exception is logged and leaves every badge as
            // it was.
            statuses = await Task.Run(() => PlaylistProxyScan.StatusesFor(dir, queries, active));
        }
        catch (Exception ex)
        {
            Log($"[playlist] proxy badge refresh failed: {ex.Message}");
            return;
        }

        if (debounceMs > 0 && gen != _proxyBadgeGen)
        {
            return; // superseded while scanning — don't single-write a stale badge; the newer refresh writes the coherent set
        }
        // Only rows still in the playlist get written, so a row removed during the scan is
        // skipped. While a batch runs, rows marked Generating keep that status so the scan can't
        // overwrite batch progress.
        for (int i = 0; i < items.Length; i++)
        {
            if (Playlist.Contains(items[i]) && (!IsBatchRunning || items[i].ProxyStatus != PlaylistItemProxyStatus.Generating))
            {
                items[i].ProxyStatus = statuses[i];
            }
        }
    }

    /// <summary>
    /// The query carries the composition UUID and the captured picture paths, so each row's proxy
    /// can be matched on its own.
    /// </summary>
    private static PlaylistProxyQuery ProxyQueryFor(PlaylistItem item) =>
        new PlaylistProxyQuery(item.IsDcp, item.SourcePath, item.CplUuid, item.PicturePaths);

    /// <summary>Builds the size forecast input for one encode.</summary>
    private ProxySizeInput ProxySizeFor(double durationMs, double fps, string format, string audio, bool hasSound)
    {
        // The width and height come from the format text, and the duration is converted to
        // seconds, so 90000 ms becomes 90.0.
        var (w, h) = ProxySpaceCheck.ParseFrameSize(format);
        // Without sound, or with the silent layout chosen, the forecast is silent.
        int layout = ProxyAudioLayoutIndex;
        // Layout index 2 means silent, 1 means LoRo stereo and any other value means 5.1. With no
        // sound the result is always silent.
        ProxyAudioLayout resolved = !hasSound || layout == 2 ? ProxyAudioLayout.None
            : layout == 1 ? ProxyAudioLayout.LoRoStereo : ProxyAudioLayout.Multichannel51;
        return new ProxySizeInput(durationMs / 1000.0, fps, w, h, ProxyLowresPref(), ProxyRecipe, resolved, ProxySpaceCheck.ParseChannelCount(audio));
    }

    /// <summary>Checks the proxy folder's free space against the estimate and logs the decision.</summary>
    private async Task<ProxySpaceDecision> CheckProxySpaceAsync(long neededBytes, string what)
    {
        // The free-space probe runs off the UI thread and returns the folder it actually probed.
        // Decide compares the needed bytes with the free bytes, and its message is always logged.
        string dir = ResolveProxyDir();
        (long freeBytes, string probedFolder) = await Task.Run(() => ProxySpaceCheck.FreeSpaceFor(dir));
        ProxySpaceDecision decision = ProxySpaceCheck.Decide(neededBytes, freeBytes, probedFolder, what,
            "Free some space or choose another proxy folder (Tools › Proxies).", "the proxy folder's");
        Log($"[proxy-space] {decision.Message}");
        return decision;
    }

    /// <summary>
    /// The batch gets its own copy of the rows, so adding or removing rows during the batch does
    /// not change what it encodes.
    /// </summary>
    [RelayCommand]
    private Task CreateAllProxies() => CreateAllProxiesAsync(new List<PlaylistItem>(Playlist));

    [RelayCommand]
    private void CancelBatch()
    {
        // Any exception from Cancel is swallowed, and the status text is set whether or not a
        // batch is running.
        try { _batchCts?.Cancel(); } catch { }
        BatchStatus = "Canceling batch…";
    }

    /// <summary>
    /// Returns true only when some current library row for this source can be activated. A scan
    /// that throws counts as no proxy.
    /// </summary>
    private bool HasCurrentActivatableProxy(string sourcePath, string proxyDir)
    {
        try
        {
            foreach (ProxyLibraryRow row in ProxyLibrary.Scan(proxyDir, sourcePath, _lastProxyPath).Current)
            {
                if (row.CanActivate)
                {
                    return true;
                }
            }
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// Resolves one row's picture and sound essence and encodes its proxy. It never throws:
    /// cancellation and exceptions both come back as Fail results.
    /// </summary>
    private async Task<BatchEncodeResult> EncodeOneForBatchAsync(PlaylistItem item, string proxyDir, CancellationToken ct)
    {
        string? source = item.SourcePath?.Trim();
        if (string.IsNullOrEmpty(source))
        {
            return BatchEncodeResult.Fail("no package folder");
        }

        try
        {
            string full = Path.GetFullPath(source);
            // A negative CplIndex means no composition was chosen, so the first one is used.
            int cplIndex = item.CplIndex >= 0 ? item.CplIndex : 0;

            IReadOnlyList<string> picture;
            IReadOnlyList<string> sound;
            string cplTitle;
            string cplUuid;
            // Paths captured when the row was added or preflighted are used as they are, without
            // re-reading the package. Otherwise the asset map is parsed and the composition
            // resolved.
            if (item.PicturePaths is { Count: > 0 } capturedPicture)
            {
                picture = capturedPicture;
                sound = item.SoundPaths ?? Array.Empty<string>();
                cplTitle = item.Title;
                cplUuid = item.CplUuid ?? "";
            }
            else
            {
                (List<string> cpls, _) = await Task.Run(() => DcpXmlParser.ParseAssetMap(full), ct);
                if (cpls.Count == 0)
                {
                    Log($"[batch] no CPL in {item.Title}");
                    return BatchEncodeResult.Fail("no composition (CPL) in the package");
                }
                (int parsedCplIndex, CompositionPicker.Outcome outcome) = CompositionPicker.Resolve(cpls, item.CplUuid, item.CplIndex, CompositionPicker.ReadCplId);
                // A composition that can no longer be found fails the row rather than encoding a
                // different composition from the same package.
                if (outcome == CompositionPicker.Outcome.Missing)
                {
                    Log($"[batch] {item.Title}: its composition is no longer in the package");
                    return BatchEncodeResult.Fail("its composition is no longer in the package");
                }
                // A negative resolved index falls back to the first CPL.
                cplIndex = parsedCplIndex < 0 ? 0 : parsedCplIndex;
                string cpl = cpls[cplIndex];
                DcpMetadata? cplMeta = await Task.Run(() => DcpXmlParser.ParseCpl(cpl, full, cpls.Count), ct);
                picture = DcpXmlParser.FindAllPictureMxfs(cpl, full);
                sound = DcpXmlParser.FindAllSoundMxfs(cpl, full);
                cplTitle = cplMeta?.Title ?? item.Title;
                cplUuid = cplMeta?.CplId ?? "";
            }
            // Without picture MXFs there is nothing to encode, so the row fails with a reason
            // instead of starting FFmpeg.
            if (picture.Count == 0)
            {
                Log($"[batch] no picture essence in {item.Title} (a VF needs its OV; skipped)");
                return BatchEncodeResult.Fail("no picture essence (a VF needs its OV)");
            }

            // Batch encodes always ask for accurate color. The other settings come from the
            // current proxy preferences.
            var gen = new DcpProxyGenerator
            {
                MxfReaderFactory = MxfReaderFactory,
                PcmReaderFactory = PcmReaderFactory,
                FFmpegPath = ProxyFFmpegPath,
                Log = Log,
                VideoEncoderArgs = ProxyVideoEncoderArgs,
                Recipe = ProxyRecipe,
                AccurateColor = true
            };
            int layout = ProxyAudioLayoutIndex;
            // This uses the same index mapping as ProxySizeFor, but keys on the actual sound MXF
            // count rather than a flag.
            ProxyAudioLayout layoutChoice = sound.Count == 0 || layout == 2
                ? ProxyAudioLayout.None
                : layout == 1 ? ProxyAudioLayout.LoRoStereo : ProxyAudioLayout.Multichannel51;
            var result = await Task.Run(() => gen.GenerateAsync(picture, full, cplIndex, proxyDir,
                ProxyLowresPref(), progress: null, soundMxfPaths: sound, audioLayout: layoutChoice,
                cplTitle: cplTitle, cplUuid: cplUuid, ct: ct, frameProgress: ProxyRunFrames()), ct);

            // Stereo is retried only when a 5.1 encode failed with an FFmpeg exit error and no
            // cancel was asked for. There is one retry per row, and other errors are not retried.
            if (!result.Ok && layoutChoice == ProxyAudioLayout.Multichannel51 && !ct.IsCancellationRequested)
            {
                // 5.1 → stereo cascade, once per item.
                if ((result.Error ?? "").StartsWith("FFmpeg exited", StringComparison.Ordinal))
                {
                    Log($"[batch] {item.Title}: 5.1 failed, retrying stereo");
                    result = await Task.Run(() => gen.GenerateAsync(picture, full, cplIndex, proxyDir,
                        ProxyLowresPref(), progress: null, soundMxfPaths: sound, audioLayout: ProxyAudioLayout.LoRoStereo,
                        cplTitle: cplTitle, cplUuid: cplUuid, ct: ct, frameProgress: ProxyRunFrames()), ct);
                }
            }

            if (result.Ok)
            {
                Log($"[batch] {item.Title}" + (result.Cached ? ": cached" : ": created"));
                return new BatchEncodeResult(true, result.Cached, null, result.ProxyPath);
            }
            // A failure while cancellation is requested is reported as canceled, not as the
            // encoder's error.
            if (ct.IsCancellationRequested)
            {
                return BatchEncodeResult.Fail("canceled");
            }
            Log($"[batch] {item.Title}: FAILED -- {result.Error ?? "unknown"}");
            return BatchEncodeResult.Fail(result.Error ?? "unknown");
        }
        catch (OperationCanceledException)
        {
            return BatchEncodeResult.Fail("canceled");
        }
        catch (Exception ex)
        {
            Log($"[batch] {item.Title}: EXCEPTION -- {ex.Message}");
            return BatchEncodeResult.Fail(ex.Message);
        }
    }

    /// <summary>
    /// Set by RecomputeFormatFlags and announced through OnPropertyChanged, since the setter raises
    /// nothing itself.
    /// </summary>
    public bool ShowHasMixedFormats { get; private set; }

    /// <summary>Picture formats (by frame-size line) present across DCP items, and frame rates across DCP items. Recomputed on any edit; the summary line appears only when either exceeds one.</summary>
    private void RecomputeFormatFlags()
    {
        // Only DCP rows count. Blank formats and non-positive rates are skipped, and rates are
        // compared as invariant strings with up to three decimals, so 24 and 24.0 both give "24".
        // Rows at 24 and 48 fps make two rates and set the flag.
        HashSet<string> formats = new(StringComparer.Ordinal);
        HashSet<string> rates = new(StringComparer.Ordinal);
        foreach (PlaylistItem item in Playlist)
        {
            if (!item.IsDcp)
            {
                continue;
            }
            if (!string.IsNullOrWhiteSpace(item.Format))
            {
                formats.Add(item.Format);
            }
            if (item.Fps > 0)
            {
                rates.Add(item.Fps.ToString("0.###", CultureInfo.InvariantCulture));
            }
        }
        ShowHasMixedFormats = formats.Count > 1 || rates.Count > 1;
        // The warning text is empty whenever the show has one format and one rate.
        PlaylistFormatWarning = ShowHasMixedFormats
            ? $"Mixed formats — {Plural(formats.Count, "picture format", null)}, {Plural(rates.Count, "frame rate", null)} in this show. The projector/processor will switch between items; confirm the macro cues."
            : "";
        OnPropertyChanged(nameof(ShowHasMixedFormats));
        OnPropertyChanged(nameof(PlaylistFormatWarning));
    }

    [RelayCommand]
    private void AddCurrentDcpToPlaylist()
    {
        // Needs a loaded DCP with metadata. Otherwise only the status text changes.
        if (string.IsNullOrWhiteSpace(SourcePath) || _lastMeta is null)
        {
            Status = "Load a DCP first, then add it to the playlist.";
            return;
        }
        DcpMetadata meta = _lastMeta;
        // KDM status is refreshed first so that HasMissingKeys reflects the keys loaded right now.
        RecomputeKdmPackageStatus();

        // An unencrypted DCP is always ready. An encrypted one is ready only when no keys are
        // missing.
        bool keyOk = !meta.Encrypted || !HasMissingKeys;
        string note = !meta.Encrypted ? "Ready (unencrypted)" : (keyOk ? "KDM loaded" : "Encrypted — KDM required to play");
        // Without a CPL title, the folder name is used after trimming trailing separators, so
        // "/media/Show/" gives "Show".
        string title = string.IsNullOrWhiteSpace(meta.Title) ? Path.GetFileName(SourcePath!.TrimEnd('/', '\\')) : meta.Title;
        Playlist.Add(new PlaylistItem
        {
            Kind = PlaylistItem.KindFor(meta.ContentKind),
            Title = title,
            SourcePath = SourcePath!,
            DurationMs = meta.DurationMs,
            Fps = meta.Fps,
            Format = meta.PictureFormat ?? "",
            Audio = meta.AudioFormat ?? "",
            Encrypted = meta.Encrypted,
            PreflightOk = keyOk,
            PreflightNote = note,
            CplUuid = meta.CplId,
            CplIndex = SelectedCplIndex < 0 ? 0 : SelectedCplIndex,
            PicturePaths = _pictureMxfPaths,    // captured at Load: no probes at Add
            SoundPaths = SelectedSoundMxfs()
        });
        PlaylistChanged();
        // The composition number shown is 1-based, and it is added only when the package has more
        // than one composition.
        Status = "Added to playlist: " + title + (CplChoices.Count > 1 ? " (composition " + (SelectedCplIndex + 1) + " of " + CplChoices.Count + ")" : "");
    }

    /// <summary>Adds a playlist row for a dropped DCP folder without reading it on the UI thread: the row is stamped "Reading…" and read off-thread, then replaced.</summary>
    public (PlaylistItem Item, Task Read) AddDcpFolderToPlaylist(string path, int? at = null, string? cplUuid = null, int cplIndex = -1)
    {
        // A blank path adds nothing and returns a null item with a finished task, so callers must
        // check the item.
        if (string.IsNullOrWhiteSpace(path))
        {
            return (null!, Task.CompletedTask);
        }

        string title = Path.GetFileName(path.TrimEnd('/', '\\'));
        // A root path such as "/" trims to an empty name, so the whole path becomes the title.
        if (string.IsNullOrWhiteSpace(title))
        {
            title = path;
        }

        // The placeholder counts as ready and shows ReadingNote until the read replaces it.
        PlaylistItem item = new PlaylistItem
        {
            Kind = PlaylistItemKind.Feature,
            Title = title,
            SourcePath = path,
            PreflightOk = true,
            PreflightNote = ReadingNote,
            CplUuid = cplUuid,
            CplIndex = cplIndex
        };
        InsertPlaylistItem(item, at);
        Status = "Added DCP to playlist: " + title;
        // The row is already in the playlist when this returns. The task lets a caller wait for
        // the replacement.
        return (item, PreflightDcpItemAsync(item, path));
    }

    private void InsertPlaylistItem(PlaylistItem item, int? at)
    {
        // A missing or out-of-range index appends. Only a true insertion raises
        // PlaylistStructureChanged.
        if (at is int index && index >= 0 && index < Playlist.Count)
        {
            Playlist.Insert(index, item);
            PlaylistChanged();
            PlaylistStructureChanged?.Invoke();
        }
        else
        {
            Playlist.Add(item);
            PlaylistChanged();
        }
    }

    /// <summary>Reads the dropped package off-thread and swaps the placeholder row for a fully-preflighted one (KDM check included); the placeholder's on-air and proxy state and the playlist's dirty flag carry over.</summary>
    private async Task PreflightDcpItemAsync(PlaylistItem placeholder, string path)
    {
        PlaylistItem replacement;
        try
        {
            // Every failure path builds a clone with PreflightOk false and a reason, so the row
            // stays visible with a note instead of vanishing.
            string full = Path.GetFullPath(path);
            if (!Directory.Exists(full))
            {
                replacement = CloneItemWithPreflight(placeholder, false,
                    "Folder not found — moved, renamed, or its drive is not mounted");
            }
            else
            {
                (List<string> cpls, _) = await Task.Run(() => DcpXmlParser.ParseAssetMap(full));
                // Resolve the CPL from the stored composition identity first (UUID identity beats position); then the last-known index as the fallback.
                (int resolvedIdx, CompositionPicker.Outcome outcome) = await Task.Run(() => CompositionPicker.Resolve(cpls, placeholder.CplUuid, placeholder.CplIndex, CompositionPicker.ReadCplId));
                if (cpls.Count == 0)
                {
                    replacement = CloneItemWithPreflight(placeholder, false, "No composition (CPL) found");
                }
                else if (outcome == CompositionPicker.Outcome.Missing)
                {
                    // Its CPL is no longer in the package — say so rather than playing a different composition's settings.
                    replacement = CloneItemWithPreflight(placeholder, false, "Its composition (CPL) is no longer in the package");
                }
                else
                {
                    string cplPath = cpls[resolvedIdx];
                    DcpMetadata? meta = await Task.Run(() => DcpXmlParser.ParseCpl(cplPath, full, cpls.Count));
                    if (meta is null)
                    {
                        replacement = CloneItemWithPreflight(placeholder, false, "Could not read the composition");
                    }
                    else
                    {
                        string title = string.IsNullOrWhiteSpace(meta.Title) ? placeholder.Title : meta.Title;
                        IReadOnlyList<string> kdmKeyIdsForItem = meta.KeyIds ?? Array.Empty<string>();
                        // Key IDs are counted against KdmKeyStore. The row is ready when it is
                        // unencrypted, lists no key IDs, or has every ID found: 3 IDs with 2 found
                        // is not ready.
                        int matched = 0;
                        foreach (string key in kdmKeyIdsForItem)
                        {
                            if (KdmKeyStore.Contains(key))
                            {
                                matched++;
                            }
                        }
                        bool itemKdmOk = !meta.Encrypted || kdmKeyIdsForItem.Count == 0 || matched == kdmKeyIdsForItem.Count;
                        string itemNote = !meta.Encrypted ? "Ready (unencrypted)" : (itemKdmOk ? "KDM loaded" : "Encrypted — KDM required to play");
                        IReadOnlyList<string> picture = await Task.Run(() => DcpXmlParser.FindAllPictureMxfs(cplPath, full));
                        IReadOnlyList<string> sound = await Task.Run(() => DcpXmlParser.FindAllSoundMxfs(cplPath, full));
                        // The new row is built fresh from the CPL. From the placeholder only the
                        // source path and UseProxy carry over, plus the on-air and proxy status
                        // set below.
                        replacement = new PlaylistItem
                        {
                            Kind = PlaylistItem.KindFor(meta.ContentKind),
                            Title = title,
                            SourcePath = placeholder.SourcePath,
                            DurationMs = meta.DurationMs,
                            Fps = meta.Fps,
                            Format = meta.PictureFormat ?? "",
                            Audio = meta.AudioFormat ?? "",
                            Encrypted = meta.Encrypted,
                            PreflightOk = itemKdmOk,
                            PreflightNote = itemNote,
                            UseProxy = placeholder.UseProxy,
                            PicturePaths = picture,
                            SoundPaths = sound,
                            CplUuid = meta.CplId,
                            CplIndex = resolvedIdx
                        };
                    }
                }
            }
        }
        catch
        {
            replacement = CloneItemWithPreflight(placeholder, false, "Could not read this DCP");
        }

        // The placeholder is looked up by reference after the awaits, because rows may have moved
        // while the package was read.
        int index = Playlist.IndexOf(placeholder);
        if (index < 0)
        {
            return; // the row was removed while the package was read
        }
        replacement.IsOnAir = placeholder.IsOnAir;
        replacement.ProxyStatus = placeholder.ProxyStatus;
        // The dirty flag is saved and restored so that swapping in the read row doesn't mark the
        // playlist as needing saving.
        bool wasDirty = PlaylistDirty;
        Playlist[index] = replacement;
        PlaylistChanged(edit: false);
        PlaylistDirty = wasDirty;
        // Listeners get both the old and the new row, so anything still holding the placeholder
        // can switch to the replacement.
        ItemReplaced?.Invoke(placeholder, replacement);
    }

    /// <summary>Raised when a placeholder row is replaced once its folder has been read.</summary>
    public event Action<PlaylistItem, PlaylistItem>? ItemReplaced;

    /// <summary>
    /// Copies the row's stored fields and overrides only the preflight result. The caller sets
    /// IsOnAir and ProxyStatus separately.
    /// </summary>
    private static PlaylistItem CloneItemWithPreflight(PlaylistItem src, bool ok, string note) =>
        new PlaylistItem
        {
            Kind = src.Kind,
            Title = src.Title,
            SourcePath = src.SourcePath,
            Pattern = src.Pattern,
            DurationMs = src.DurationMs,
            Fps = src.Fps,
            Format = src.Format,
            Audio = src.Audio,
            Encrypted = src.Encrypted,
            PreflightOk = ok,
            PreflightNote = note,
            UseProxy = src.UseProxy,
            CplUuid = src.CplUuid,
            CplIndex = src.CplIndex,
            PicturePaths = src.PicturePaths,
            SoundPaths = src.SoundPaths
        };

    [RelayCommand]
    private void AddBlackToPlaylist()
    {
        // The saved duration defaults to 5 s, is clamped to 1–3600 s and is stored in
        // milliseconds.
        int seconds = Math.Clamp(UserPrefs.Get(PrefBlackSeconds, 5), 1, 3600);
        Playlist.Add(new PlaylistItem { Kind = PlaylistItemKind.Black, Title = "Black", DurationMs = seconds * 1000 });
        PlaylistChanged();
    }

    [RelayCommand]
    private void AddPatternToPlaylist()
    {
        // A missing or unparseable stored pattern kind falls back to Bars.
        TestPatterns.Kind kind = Enum.TryParse<TestPatterns.Kind>(UserPrefs.Get(PrefPatternKind, TestPatterns.Kind.Bars.ToString()), out var k) ? k : TestPatterns.Kind.Bars;
        int seconds = Math.Clamp(UserPrefs.Get(PrefPatternSeconds, 10), 1, 3600);
        Playlist.Add(new PlaylistItem { Kind = PlaylistItemKind.Pattern, Title = TestPatterns.DisplayName(kind), Pattern = kind, DurationMs = seconds * 1000 });
        PlaylistChanged();
    }

    /// <summary>
    /// Each row gets its 1-based number and a start time equal to the sum of earlier durations,
    /// with negatives counted as zero. Durations 5000 and 10000 give cues (1, 0), (2, 5000), (3,
    /// 15000).
    /// </summary>
    private void RenumberPlaylist()    // posts each item's computed cue
    {
        double cum = 0;
        for (int i = 0; i < Playlist.Count; i++)
        {
            Playlist[i].SetCue(i + 1, cum);
            cum += Math.Max(0, Playlist[i].DurationMs);
        }
    }

    /// <summary>
    /// Subscribes the current rows and then follows the collection, so rows added later are
    /// subscribed and removed rows unsubscribed.
    /// </summary>
    private void WatchPlaylistItemEdits()
    {
        foreach (PlaylistItem item in Playlist)
        {
            item.PropertyChanged += OnPlaylistItemEdited;
        }
        RenumberPlaylist();
        Playlist.CollectionChanged += (_, e) =>
        {
            if (e.NewItems is not null)
            {
                foreach (PlaylistItem item in e.NewItems)
                {
                    item.PropertyChanged += OnPlaylistItemEdited;
                }
            }
            if (e.OldItems is not null)
            {
                foreach (PlaylistItem item in e.OldItems)
                {
                    item.PropertyChanged -= OnPlaylistItemEdited;
                }
            }
            // Any add, remove, move or replace bumps the version, notifies the transport and
            // renumbers the cues.
            PlaylistVersion++;
            NotifyTransport();
            RenumberPlaylist();
        };
    }

    /// <summary>
    /// Handles edits to single rows. Only duration, pattern, proxy use and title mark the playlist
    /// dirty, and a duration edit also renumbers and refreshes the runtime text.
    /// </summary>
    private void OnPlaylistItemEdited(object? sender, PropertyChangedEventArgs e)
    {
        PlaylistItem? item = sender as PlaylistItem;
        if (item is null)
        {
            return;
        }
        // Only these properties make the playlist need saving; the on-air flags and display-only props don't.
        if (item is not null
            && e.PropertyName is nameof(PlaylistItem.DurationMs) or nameof(PlaylistItem.Pattern) or nameof(PlaylistItem.UseProxy) or nameof(PlaylistItem.Title))
        {
            PlaylistDirty = true;
        }
        if (e.PropertyName == nameof(PlaylistItem.DurationMs))
        {
            RenumberPlaylist();
            OnPropertyChanged(nameof(PlaylistRuntimeDisplay));
            OnPropertyChanged(nameof(PlaylistSummary));
            // The typed duration is rounded to whole seconds, so 7400 ms saves 7. It becomes the
            // default for the next black or pattern row unless AgentEditing is set.
            int typed = (int)Math.Round(item!.DurationMs / 1000.0);
            if (!AgentEditing)
            {
                if (item.Kind == PlaylistItemKind.Black)
                {
                    UserPrefs.Set(PrefBlackSeconds, typed);
                }
                else if (item.Kind == PlaylistItemKind.Pattern)
                {
                    UserPrefs.Set(PrefPatternSeconds, typed);
                }
            }
        }
        else if (e.PropertyName == nameof(PlaylistItem.Pattern) && item is not null && item.Kind == PlaylistItemKind.Pattern && !AgentEditing)
        {
            UserPrefs.Set(PrefPatternKind, item.Pattern.ToString());
        }
        // On-air badge, drag state, and drop-marker lines are display-only; they don't bump the playlist version.
        if (e.PropertyName is not (nameof(PlaylistItem.IsOnAir) or nameof(PlaylistItem.IsDragging)
            or nameof(PlaylistItem.DropAbove) or nameof(PlaylistItem.DropBelow)))
        {
            PlaylistVersion++;      // an in-place edit (e.g. picking another pattern) must still invalidate the launched/armed preflight
        }
    }

    [RelayCommand(CanExecute = nameof(CanEditPlaylist))]
    private void RemovePlaylistItem(PlaylistItem? item)
    {
        if (item is not null && Playlist.Remove(item))
        {
            PlaylistChanged();
            PlaylistStructureChanged?.Invoke();
        }
    }

    /// <summary>Drag-reorder: move the item to just before <paramref name="insertBefore"/> (0..Count), accounting for its own removal; ignored while the show is running or when the position would not change.</summary>
    public void MovePlaylistItemTo(PlaylistItem item, int insertBefore)
    {
        if (!CanEditPlaylist)
        {
            return;
        }
        int from = Playlist.IndexOf(item);
        if (from < 0)
        {
            return;
        }
        // The target index allows for the row's own removal. In a 5-row list, moving row 1 before
        // index 4 gives 3, and moving row 0 before index 5 gives 5 - 1 = 4. The clamp keeps the
        // target in range.
        int to = insertBefore > from ? insertBefore - 1 : insertBefore;
        to = Math.Clamp(to, 0, Playlist.Count - 1);
        if (to == from)
        {
            return;
        }
        Playlist.Move(from, to);
        PlaylistChanged();
        PlaylistStructureChanged?.Invoke();
    }

    [RelayCommand(CanExecute = nameof(CanEditPlaylist))]
    private void MovePlaylistItemUp(PlaylistItem? item)
    {
        // A null or absent row gives -1, and the top row can't move up.
        int i = item is null ? -1 : Playlist.IndexOf(item);
        if (i > 0)
        {
            Playlist.Move(i, i - 1);
            PlaylistChanged();
            PlaylistStructureChanged?.Invoke();
        }
    }

    [RelayCommand(CanExecute = nameof(CanEditPlaylist))]
    private void MovePlaylistItemDown(PlaylistItem? item)
    {
        int i = item is null ? -1 : Playlist.IndexOf(item);
        if (i >= 0 && i < Playlist.Count - 1)
        {
            Playlist.Move(i, i + 1);
            PlaylistChanged();
            PlaylistStructureChanged?.Invoke();
        }
    }

    [RelayCommand(CanExecute = nameof(CanEditPlaylist))]
    private void ClearPlaylist()
    {
        if (Playlist.Count == 0)
        {
            return;
        }

        // This is checked again here so the status text can give the refusal reason during
        // playout.
        if (IsPlayingOut)
        {
            Status = ShowDeckPolicy.Refusal(DeckAction.ClearPlaylist, DeckNow);
            return;
        }

        Playlist.Clear();
        PlaylistChanged();
        PlaylistStructureChanged?.Invoke();
    }

    public bool CanEditPlaylist => !IsPlayingOut;

    /// <summary>
    /// Writes the JSON to a staging file and moves it over the target, so the target is replaced
    /// only after a complete write. The dirty flag clears only on success.
    /// </summary>
    public bool SavePlaylistToFile(string path)
    {
        try
        {
            string json = SerializePlaylist();
            // Write to a staging file first, then move it over the target.
            string tmp = path + ".saving";
            File.WriteAllText(tmp, json);
            File.Move(tmp, path, overwrite: true);
            PlaylistDirty = false;
            PlaylistSavedPath = path;
            Status = "Saved playlist to " + path;
            return true;
        }
        catch (Exception ex)
        {
            Status = "Save playlist failed: " + ex.Message;
            return false;
        }
    }

    /// <summary>Replaces the playlist from a saved playlist file. A malformed file refuses the open with a plain-English reason; items that can't be read are left out and named.</summary>
    public bool LoadPlaylistFromFile(string path)
    {
        // Loading is refused during playout, with a reason in the status text.
        if (IsPlayingOut)
        {
            Status = ShowDeckPolicy.Refusal(DeckAction.LoadPlaylist, DeckNow);
            return false;
        }

        PlaylistFile.LoadResult result;
        try
        {
            // Parse gets the file's folder as its base directory. A read or parse error leaves the
            // current playlist untouched.
            result = PlaylistFile.Parse(File.ReadAllText(path), Path.GetDirectoryName(Path.GetFullPath(path)));
        }
        catch (Exception ex)
        {
            Status = "Couldn't open the playlist: " + ex.Message;
            return false;
        }
        if (!result.Ok)
        {
            Status = "Couldn't open the playlist: " + result.Error;
            Log($"[playlist] load refused: {result.Error}");
            return false;
        }

        // The current rows are replaced only after a successful parse.
        Playlist.Clear();
        foreach (PlaylistFileEntry entry in result.Items)
        {
            Playlist.Add(FromFileEntry(entry));
        }
        // The load isn't an edit, and the playlist then counts as saved to this path.
        PlaylistChanged(edit: false);
        PlaylistDirty = false;
        PlaylistSavedPath = path;
        PlaylistStructureChanged?.Invoke();

        System.Text.StringBuilder summary = new System.Text.StringBuilder("Opened playlist ("
            + Plural(Playlist.Count, "item") + ") from " + path + ".");
        if (result.Refused.Count > 0)
        {
            summary.Append(" " + Plural(result.Refused.Count, "item") + " left out: "
                + string.Join(" ", result.Refused));
            foreach (string message in result.Refused)
            {
                Log($"[playlist] left out: {message}");
            }
        }
        // Older files carry no composition identity, so each DCP row plays its first CPL.
        if (result.Legacy)
        {
            summary.Append(" Older playlist format: each DCP plays its first composition (CPL), as before. Save it again to keep compositions.");
            Log($"[playlist] pre-D-384 file: kinds read by number; DCP items play CPL 1");
        }
        Status = summary.ToString();
        // The loaded rows are preflighted again after the status text is set.
        RepreflightPlaylist();
        return true;
    }
}
