/*
 * Pairs a Version File CPL with the OV folders that supply its picture and sound, generates or
 * adopts a proxy for the selected CPL, and keeps the proxy library lists current and reclaimable.
 * Pairing searches on a thread-pool task and drops its answer if the selected CPL or source path
 * has changed. Otherwise it fills the VF bar fields and the picture and sound path lists that
 * proxy generation reads. GenerateProxyAsync first asks a generator for an already current proxy,
 * then runs a full encode under a CancellationTokenSource kept in _proxyCts, which CancelProxy
 * signals. Activated proxies are stored per CPL id in user prefs, and AdoptExistingProxy reads
 * that pref to pick the same file again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SelreRa.Core.Audio;
using System.Runtime.InteropServices;
using Avalonia.Platform.Storage;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;             // For DispatcherTimer
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelreRa.Avalonia.Common;      // For UserPrefs

using SelreRa.Core.DCP;             // For DcpProxyGenerator, ProxySidecar, OvResolverIo
using SelreRa.Core.Common;          // For Trash



namespace SelreRa.DCP.Host.Avalonia
{
    // The partial class holds proxy generation, the alternate-OV (VF) workflow, and the proxy library.
    public partial class MainWindowViewModel : ObservableObject
    {
        #region VF / OV PAIRING
        // A Version File whose picture/sound is NOT in its own folder: we look for an OV that supplies it, ASSISTED (asset-ID auto-pick) or from a
        // REMEMBERED choice. An auto-pick is never silent: the bar asks the reviewer to confirm it. A Version File whose OV we cannot find asks for it.

        private async void ResolveVfEssenceAsync(string src, string cplPath, int index, string cplId, System.Collections.Generic.List<string> ovSeeds)
        {
            // The method is async void, so no task exists for a caller to observe; every failure
            // is caught and logged at the end instead.
            try
            {
                // Folders remembered for this CPL id come first in the seed list, ahead of the
                // caller's seeds.
                IReadOnlyList<string> remembered = OvMemory.Get(UserPrefs.Get<string>("ov.remembered", ""), cplId);
                // Candidate discovery and resolution run on the thread pool, so the search roots
                // are gathered there too, and the UI thread is free during the scan.
                OvResolutionResult result = await Task.Run(() =>
                {
                    IReadOnlyList<string> roots = OvSearchRoots();
                    List<string> seeds = remembered.Concat(ovSeeds).ToList();
                    IReadOnlyList<string> candidates = OvResolverIo.DiscoverCandidateFolders(src, seeds, roots, 6);
                    return OvResolverIo.ResolveAcross(src, cplPath, candidates);
                });

                // The selection moved on while we searched: this answer belongs to another CPL.
                if (SelectedCplIndex != index || !string.Equals(SourcePath?.Trim(), src, StringComparison.Ordinal)) return;

                _vfCplPath = cplPath;
                _vfCplId = cplId;
                // A result that is not a VF needs no pairing, so any earlier VF pairing state is
                // cleared and none of the bar fields below are set.
                if (!result.IsVf)
                {
                    ClearVfPairing();
                    return;
                }

                // Reset before branching; only the missing-OV branch sets it back to true.
                VfOvMissing = false;
                // Only resolved assets with a path go into the lists, so an unresolved reel is
                // left out rather than passed on as a null path.
                if (result.IsComplete && result.ChosenOvFolders.Count > 0)
                {
                    _pictureMxfPaths = result.Picture.Where(a => a.Resolved && a.Path != null).Select(a => a.Path).ToList();
                    _vfSoundMxfs = result.Sound.Where(a => a.Resolved && a.Path != null).Select(a => a.Path).ToList();
                    // The first chosen folder names the OV in the chip, log and status, while the
                    // full list is kept in _vfOvFolders.
                    _vfOvFolder = result.ChosenOvFolders[0];
                    string ovName = System.IO.Path.GetFileName(_vfOvFolder);
                    _vfOvFolders = result.ChosenOvFolders.ToList();

                    // The pairing counts as remembered only when every chosen folder matches some
                    // remembered folder by PathsSame. For example, remembered [A] with chosen [A,
                    // B] is not from memory, so the bar asks for confirmation. An empty remembered
                    // list is never from memory.
                    bool fromMemory = remembered.Count > 0 && _vfOvFolders.All(f => remembered.Any(r => PathsSame(r, f)));
                    if (fromMemory)
                    {
                        // A remembered pairing hides the bar and offers no confirm button, because
                        // the choice was already made before.
                        VfOvChip = "OK: " + ovName;
                        VfBarVisible = false;
                        VfCanConfirm = false;
                        VfStripeWarn = false;
                        VfStripeErr = false;
                        VfLocateLabel = "Change OV…";
                        Log("[vf] paired with the remembered OV \"" + ovName + "\"");
                        Status = "VF → " + ovName + " (remembered from last time)";
                    }
                    else
                    {
                        // An asset-ID auto-pick is shown with a visible bar, an enabled confirm
                        // button and a warning stripe, so it is never taken silently.
                        VfOvChip = "→ " + ovName;
                        VfBarMessage = "Version File — picture and sound resolved from a separate OV. Auto-paired by asset ID: " + ovName + ". Confirm it is the intended master.";
                        VfCanConfirm = true;
                        VfStripeWarn = true;
                        VfStripeErr = false;
                        VfLocateLabel = "Change OV…";
                        VfBarVisible = true;
                        Log("[vf] auto-paired OV \"" + ovName + "\" -- confirm");
                        Status = "VF → " + ovName + " (auto-paired — confirm it)";
                    }
                    // Raised only here, after the picture and sound path lists have been replaced.
                    RaiseEssenceDependents();
                }
                else if (result.State == OvPairingState.VfAmbiguous)
                {
                    // No essence paths are taken in the ambiguous case; the reviewer has to point
                    // at the intended OV folder.
                    VfOvChip = "CHOOSE OV";
                    VfBarMessage = "More than one OV here could supply this VF's reels. Use Search for OV to point at the intended master's folder.";
                    VfCanConfirm = false;
                    VfStripeWarn = true;
                    VfStripeErr = false;
                    VfLocateLabel = "Search for OV…";
                    VfBarVisible = true;
                    Log("[vf] " + result.Reason);
                }
                else
                {
                    // Counts every picture asset in the result, resolved or not, so the message
                    // gives the VF's full reel count.
                    int pictureReels = result.Picture.Count;
                    VfOvChip = "OV MISSING";
                    VfBarMessage = "Version File — its Original Version (the DCP holding this VF's " + pictureReels + " picture reel(s)) is not here, so preview, proxies and audio analysis are unavailable, and validation can't check the links to the OV. Search for it — it is matched by asset ID, so you don't need its name.";
                    VfCanConfirm = false;
                    VfStripeWarn = false;
                    VfStripeErr = true;
                    VfLocateLabel = "Search for OV…";
                    VfBarVisible = true;
                    // The only branch that sets VfOvMissing back to true.
                    VfOvMissing = true;
                    Log("[vf] " + result.Reason);
                }

                // OV sources are built only for a complete VF result; in every other case an empty
                // list replaces the previous one before the meta rows and tooltip are rebuilt.
                _vfOvSources = result.IsVf && result.IsComplete ? BuildVfOvSources(result) : new List<VfOvSource>();
                RefreshVfOvMetaRows();
                VfOvTooltip = OvTooltipText(result);
            }
            catch (Exception ex)
            {
                // Only the message is logged; the UI state set before the failure stays as it was.
                Log("[vf] OV pairing failed: " + ex.Message);
            }
        }
        #endregion

        #region All-tool PROXY GENERATION  -- request + run

        /// <summary>
        /// CommunityToolkit generates an async command from this method, and the view binds to that
        /// command.
        /// </summary>
        [RelayCommand]
        private async Task GenerateProxyAsync()
        {
            // The show-lock policy is checked before anything else. A refusal is shown in the
            // status and log, and nothing else runs.
            string refusal = ShowDeckPolicy.Refusal(DeckAction.GenerateProxy, DeckNow);
            if (refusal != null)
            {
                Status = refusal;
                Log("[show-lock] " + refusal);
                return;
            }
            // A second request while one is running, or a package with no essence, returns
            // silently.
            if (IsGeneratingProxy || !HasEssence) return;
            string folder = SourcePath?.Trim() ?? "";
            if (folder.Length == 0) return;

            // A proxy that is already current for this picture, sound and layout is adopted without encoding again.
            List<string> quickPictures = _pictureMxfPaths.ToList();
            // These inputs are copied on the UI thread, so the background check works on fixed
            // values even if the selection changes meanwhile.
            List<string> quickSound = SelectedSoundMxfs().ToList();
            ProxyAudioLayout quickLayout = ProxyLayoutFor(quickSound);
            // A negative index (no CPL selected) is treated as CPL 0, the same as in the full run
            // below.
            int quickCpl = SelectedCplIndex < 0 ? 0 : SelectedCplIndex;
            string quickDir = ResolveProxyDir();
            int quickLowres = ProxyLowresPref();
            DcpProxyGenerator quickGen = NewProxyGenerator();
            string current = null;
            try
            {
                // A failed check is only logged, and control falls through to a full encode.
                current = await Task.Run(() => quickGen.FindCurrent(quickPictures, folder, quickCpl, quickDir, quickLowres, quickSound, quickLayout));
            }
            catch (Exception ex)
            {
                Log("[proxy] current-proxy check failed (" + ex.Message + "); continuing normally");
            }
            if (current != null)
            {
                // The selection moved on while we looked: the found proxy belongs to another package.
                if (!string.Equals(SourcePath?.Trim() ?? "", folder, StringComparison.Ordinal) || !quickPictures.SequenceEqual(_pictureMxfPaths)) return;
                // Upgrading the sidecar is best effort. If it fails, the proxy is still adopted.
                try { ProxySidecar.UpgradeLegacy(current, quickPictures, Log); } catch { }
                AdoptReadyProxy(new DcpProxyResult(true, current, (string)null, true));
                return;
            }

            // A new token source is made for each run and stored in _proxyCts so CancelProxy can
            // signal it. It is disposed in the finally block.
            CancellationTokenSource cts = new CancellationTokenSource();
            _proxyCts = cts;
            IsGeneratingProxy = true;
            ProxyProgress = 0;
            ProxyStatus = "Generating proxy…";
            StartProxySpinner();

            // The run starts as Failed, so any exit that does not set runState is recorded as
            // failed. For example, a refusal from the space check ends Failed, with its message in
            // runWhy.
            ProxyItemState runState = ProxyItemState.Failed;
            string runWhy = null;
            string runPath = null;
            string title = _lastMeta?.Title;
            // The run item takes the CPL title, or the folder name when the title is missing or
            // empty. Duration and fps fall back to 0 when no metadata is loaded.
            ProxyRunItem runItem = new ProxyRunItem(
                !string.IsNullOrEmpty(title) ? title : System.IO.Path.GetFileName(folder),
                ExpectedFrames(_lastMeta?.DurationMs ?? 0d, _lastMeta?.Fps ?? 0d),
                _lastMeta?.Fps ?? 0d);
            ProxyRunBegin(new[] { runItem }, ProxyRunRecipeLabel(SelectedSoundMxfs().Count > 0), false);

            try
            {
                // Disk space is checked before any encode starts. Returning here still runs the
                // finally block, so the run item is closed and the spinner stops.
                long estimate = ProxySpaceCheck.EstimateBytes(ProxySizeFor(_lastMeta?.DurationMs ?? 0d, _lastMeta?.Fps ?? 0d, _lastMeta?.PictureFormat, _lastMeta?.AudioFormat, SelectedSoundMxfs().Count > 0));
                ProxySpaceDecision space = await CheckProxySpaceAsync(estimate, "the proxy");
                if (!space.MayStart)
                {
                    ProxyOutcome(space.Message);
                    runWhy = space.Message;
                    return;
                }

                ProxyRunItemStarted(0);
                DcpProxyGenerator gen = NewProxyGenerator();
                IReadOnlyList<string> sound = SelectedSoundMxfs();
                ProxyAudioLayout layout = ProxyLayoutFor(sound);
                Log("[proxy] request: " + _pictureMxfPaths.Count + " picture reel(s), "
                    + (sound.Count > 0 ? sound.Count + " sound reel(s) [" + layout + "]" : "silent") + ", "
                    + (ProxyRecipe != null ? "recipe " + ProxyRecipe.Describe() : "encoder '" + ProxyVideoEncoderArgs + "'"));

                // Progress<int> captures the synchronization context current when it is built, so
                // progress reports from the encode are posted back to that context before they set
                // ProxyProgress.
                Progress<int> progress = new Progress<int>(p => ProxyProgress = p);
                // Unlike the quick check, these arguments are read inside the lambda on the worker
                // thread when the task starts. The token goes both to Task.Run and to the
                // generator, so a run canceled before it starts throws OperationCanceledException,
                // which is caught below.
                DcpProxyResult result = await Task.Run(() => gen.GenerateAsync(_pictureMxfPaths, folder, SelectedCplIndex < 0 ? 0 : SelectedCplIndex, ResolveProxyDir(), ProxyLowresPref(),
                    progress, sound, layout, _lastMeta?.Title ?? "", _lastMeta?.CplId ?? "", cts.Token, ProxyRunFrames()), cts.Token);

                if (result.Ok)
                {
                    // A result the generator marks as cached is recorded as AlreadyCurrent instead
                    // of Created.
                    runState = result.Cached ? ProxyItemState.AlreadyCurrent : ProxyItemState.Created;
                    runPath = result.ProxyPath;
                    AdoptReadyProxy(result);
                    // The sidecar is checked only after a fresh encode, since a cached proxy
                    // already had one when it was made.
                    if (!result.Cached && result.ProxyPath != null && !System.IO.File.Exists(ProxySidecar.SidecarPathFor(result.ProxyPath)))
                    {
                        Log("[proxy] WARNING: no metadata sidecar was written beside " + System.IO.Path.GetFileName(result.ProxyPath) + " — the Tools › Proxies list will show it as provenance-unknown");
                    }
                    return;
                }

                // A failed result while cancellation was requested is reported as a cancel, not as
                // a failure.
                if (cts.IsCancellationRequested)
                {
                    ProxyOutcome("Proxy canceled");
                    Log("[proxy] canceled");
                    runState = ProxyItemState.Canceled;
                    return;
                }

                // An FFmpeg build that can't take the 5.1 layout gets one more try in Lo/Ro stereo.
                if (layout == ProxyAudioLayout.Multichannel51 && !cts.IsCancellationRequested
                    && (result.Error ?? "").StartsWith("FFmpeg exited", StringComparison.Ordinal))
                {
                    Log("[proxy] encode with 5.1 audio failed (" + (result.Error ?? "?") + "); retrying in Lo/Ro stereo");
                    result = await Task.Run(() => gen.GenerateAsync(_pictureMxfPaths, folder, SelectedCplIndex < 0 ? 0 : SelectedCplIndex, ResolveProxyDir(), ProxyLowresPref(),
                        progress, sound, ProxyAudioLayout.LoRoStereo, _lastMeta?.Title ?? "", _lastMeta?.CplId ?? "", cts.Token, ProxyRunFrames()), cts.Token);
                }

                // Ok can only be true here after the stereo retry succeeds, because the first
                // success already returned. This branch sets the same state as AdoptReadyProxy,
                // but reports a stereo-specific message.
                if (result.Ok)
                {
                    _lastProxyPath = result.ProxyPath;
                    if (result.ProxyPath != null) RememberActiveProxy(result.ProxyPath);
                    OnPropertyChanged(nameof(LastProxyPath));
                    OnPropertyChanged(nameof(CanPlayProxy));
                    OnPropertyChanged(nameof(CanPreview));
                    runState = ProxyItemState.Created;
                    runPath = result.ProxyPath;
                    ProxyOutcome("Proxy ready (5.1 unavailable here — used stereo): " + System.IO.Path.GetFileName(result.ProxyPath ?? ""));
                    Log("[proxy] done (stereo fallback): " + result.ProxyPath);
                    return;
                }

                // Reached when the only attempt failed, or when both attempts failed. A null error
                // is shown as "unknown".
                ProxyOutcome("Proxy failed: " + (result.Error ?? "unknown"));
                Log("[proxy] FAILED: " + (result.Error ?? "unknown"));
                runWhy = result.Error;
            }
            catch (OperationCanceledException)
            {
                // Thrown by Task.Run or by the generator once the token is canceled.
                ProxyOutcome("Proxy canceled");
                Log("[proxy] canceled");
                runState = ProxyItemState.Canceled;
            }
            catch (Exception ex)
            {
                ProxyOutcome("Proxy failed: " + ex.Message);
                Log("[proxy] EXCEPTION: " + ex.Message);
                runWhy = ex.Message;
            }
            finally
            {
                // Runs on every exit after the token source was made, including the early return
                // from the space check. The run item is closed before the run ends, and the cancel
                // flag comes from the recorded state.
                ProxyRunItemFinished(0, runState, runPath, runWhy);
                ProxyRunEnd(runState == ProxyItemState.Canceled);
                StopProxySpinner();
                IsGeneratingProxy = false;
                ProxyProgress = 0;
                // _proxyCts is cleared only if it still holds this run's source, so a source
                // stored by another run is left alone.
                if (ReferenceEquals(_proxyCts, cts)) _proxyCts = null;
                // CancelProxy catches ObjectDisposedException in case it read this source just
                // before it was disposed here.
                cts.Dispose();
            }
        }

        private void AdoptReadyProxy(DcpProxyResult result)
        {
            // The active path is set before ProxyOutcome rescans the library, so the scan sees
            // this proxy as the active one.
            _lastProxyPath = result.ProxyPath;
            if (result.ProxyPath != null) RememberActiveProxy(result.ProxyPath);
            OnPropertyChanged(nameof(LastProxyPath));
            OnPropertyChanged(nameof(CanPlayProxy));
            OnPropertyChanged(nameof(CanPreview));
            ProxyOutcome((result.Cached ? "Proxy ready (cached): " : "Proxy ready: ") + System.IO.Path.GetFileName(result.ProxyPath ?? ""));
            Log((result.Cached ? "[proxy] CACHE HIT, no encode: " : "[proxy] done: ") + result.ProxyPath);
        }

        private DcpProxyGenerator NewProxyGenerator()
        {
            // Settings are read when the generator is built, so each generator uses the values
            // current at that moment. AccurateColor is always on.
            return new DcpProxyGenerator
            {
                MxfReaderFactory = MxfReaderFactory,
                PcmReaderFactory = PcmReaderFactory,
                FFmpegPath = ProxyFFmpegPath,
                Log = this.Log,
                VideoEncoderArgs = ProxyVideoEncoderArgs,
                Recipe = ProxyRecipe,
                DecodeWorkers = DevProxyWorkers,
                HashFrames = DevProxyHash,
                AccurateColor = true,
            };
        }

        // Audio layout choice: 0 = 5.1, 1 = Lo/Ro stereo, 2 = silent. Without sound reels the proxy is always silent.
        private ProxyAudioLayout ProxyLayoutFor(IReadOnlyList<string> sound)
        {
            int choice = ProxyAudioLayoutIndex;
            // Any choice other than 1 or 2 gives 5.1. For example, choice 1 with two sound reels
            // gives LoRoStereo, and choice 2 gives None even when reels exist.
            if (sound.Count == 0 || choice == 2) return ProxyAudioLayout.None;
            return choice == 1 ? ProxyAudioLayout.LoRoStereo : ProxyAudioLayout.Multichannel51;
        }

        private void ProxyOutcome(string message)
        {
            // Sets both the proxy status and the main status, then rescans the library so its
            // lists show the new outcome.
            ProxyStatus = message;
            Status = message;
            RefreshProxyLibrary();
        }

        // Status spinner: cycled by a DispatcherTimer so the glyph keeps turning even while FFmpeg says nothing.
        private void StartProxySpinner()
        {
            // Stopping first means repeated starts never leave two timers ticking.
            StopProxySpinner();
            _proxySpinTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(90) };
            _proxySpinTimer.Tick += (_, __) =>
            {
                // The index wraps with the modulo. With a DispatcherTimer, the glyph is updated on
                // the UI thread every 90 ms.
                _proxySpinIndex = (_proxySpinIndex + 1) % SpinFrames.Length;
                ProxySpinnerGlyph = SpinFrames[_proxySpinIndex];
            };
            _proxySpinTimer.Start();
        }

        private void StopProxySpinner()
        {
            // Safe to call twice; the glyph stays on whatever frame it last showed.
            if (_proxySpinTimer == null) return;
            _proxySpinTimer.Stop();
            _proxySpinTimer = null;
        }

        [RelayCommand]
        private void CancelProxy()
        {
            // Reads the field once into a local, so clearing the field between the check and
            // Cancel cannot cause a null dereference.
            CancellationTokenSource cts = _proxyCts;
            if (cts == null) return;
            ProxyStatus = "Canceling…";
            try { cts.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        /// <summary>The user's reduced-resolution decode level for proxies, clamped to 0..3.</summary>
        public static int ProxyLowresPref()
        {
            // Stored values outside 0..3 are clamped. For example, 5 gives 3, -1 gives 0, and 2
            // stays 2.
            int lowres = UserPrefs.Get<int>("proxy.gen.lowres", 0);
            if (lowres < 0) return 0;
            return lowres <= 3 ? lowres : 3;
        }

        public void ActivateProxy(string path, string how = null)
        {
            // A path that no longer exists is ignored silently, and the current proxy stays
            // active.
            if (!System.IO.File.Exists(path)) return;
            _lastProxyPath = path;
            RememberActiveProxy(path);
            OnPropertyChanged(nameof(LastProxyPath));
            OnPropertyChanged(nameof(CanPlayProxy));
            OnPropertyChanged(nameof(CanPreview));
            ProxyOutcome("Proxy ready" + (how == null ? "" : " (" + how + ")") + ": " + System.IO.Path.GetFileName(path));
        }

        public void DeactivateProxy()
        {
            // Clears only the in-memory active path. The per-CPL pref is kept, and the library is
            // not rescanned here.
            _lastProxyPath = null;
            OnPropertyChanged(nameof(LastProxyPath));
            OnPropertyChanged(nameof(CanPlayProxy));
            OnPropertyChanged(nameof(CanPreview));
        }

        // Remember the active proxy per CPL, so the library can re-adopt that exact file next time.
        private void RememberActiveProxy(string path)
        {
            // Without a CPL id there is no key, so nothing is stored. Failures writing the pref
            // are ignored.
            string cplId = _lastMeta?.CplId ?? "";
            if (cplId.Length == 0) return;
            try { UserPrefs.Set<string>("proxy.active." + cplId, path); }
            catch { }
        }

        private void AdoptExistingProxy(string dcpFolder, DcpMetadata meta)
        {
            // Adoption happens only when no proxy is active yet.
            if (_lastProxyPath != null) return;
            try
            {
                ProxyLibrary.ScanResult scan = ProxyLibrary.Scan(ResolveProxyDir(), dcpFolder, null, meta.CplId ?? "", _pictureMxfPaths);
                // A row is adoptable if the library says it can be activated and it either records
                // no CPL uuid or records this CPL's id, ignoring case.
                List<ProxyLibraryRow> adoptable = scan.Current.FindAll(r =>
                    r.CanActivate && (r.CplUuid.Length == 0 || string.Equals(r.CplUuid, meta.CplId, StringComparison.OrdinalIgnoreCase)));
                if (adoptable.Count == 0)
                {
                    if (scan.Current.Count > 0)
                        Log("[proxy] " + scan.Current.Count + " proxy file(s) for this package, none adoptable (stale or another CPL) -- regenerate to activate");
                    return;
                }

                string remembered = UserPrefs.Get<string>("proxy.active." + meta.CplId, "");
                // The remembered path and each row's path are compared as full paths, ignoring
                // case. A remembered file that is no longer adoptable is not matched.
                ProxyLibraryRow chosen = remembered.Length == 0 ? null : adoptable.Find(r =>
                    string.Equals(System.IO.Path.GetFullPath(r.FilePath), System.IO.Path.GetFullPath(remembered), StringComparison.OrdinalIgnoreCase));
                string why = chosen != null ? "last active for this CPL"
                           : adoptable.Count == 1 ? "the one proxy for this package"
                           : "newest of " + adoptable.Count + " for this package";
                // With no remembered match, the first adoptable row is taken. adoptable keeps
                // scan.Current's order, and the log calls that row the newest.
                if (chosen == null) chosen = adoptable[0];
                ActivateProxy(chosen.FilePath, "library");
                Log("[proxy] adopted " + System.IO.Path.GetFileName(chosen.FilePath) + " (" + why + ")");
            }
            catch (Exception ex)
            {
                Log("[proxy] adopt failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a realtime sound reader for the project's currently selected sound reel(s), or null (never throws).
        /// Absent factory, no selection or an unreadable file is just null. Several reels are stitched into one reader.
        /// </summary>
        public IPcmFrameReader OpenRealtimePcmReader()
        {
            try
            {
                // The factory delegate is copied to a local before the null check, and that copy
                // is the one invoked.
                System.Func<string, IPcmFrameReader> factory = PcmReaderFactory;
                if (factory == null) return null;
                string folder = SourcePath?.Trim() ?? "";
                if (folder.Length == 0) return null;
                System.Collections.Generic.IReadOnlyList<string> sound = SelectedSoundMxfs();
                if (sound.Count == 0) return null;
                // The source key is built from all the selected reels, not only the first.
                string key = DcpChannelModel.SourceKey(sound);                 // the DCP evidence this audio is tagged against
                // A single reel is probed directly, without stitching.
                if (sound.Count == 1) return ProbeChannels(factory(sound[0]), key);
                System.Collections.Generic.List<IPcmFrameReader> readers = new System.Collections.Generic.List<IPcmFrameReader>(sound.Count);
                // If any factory call throws, each reader already opened is disposed, each dispose
                // failure is ignored, and null is returned.
                try { foreach (string p in sound) readers.Add(factory(p)); return ProbeChannels(new StitchedPcmFrameReader(readers), key); }
                catch { foreach (IPcmFrameReader x in readers) { try { x.Dispose(); } catch { } } return null; }
            }
            catch { return null; }
        }
        #endregion

        #region PROXY LIBRARY

        /// <summary>
        /// These computed flags do not notify by themselves; RefreshProxyLibrary raises their
        /// change events after it refills the lists.
        /// </summary>
        public bool HasCurrentProxies => ProxyRowsCurrent.Count > 0;

        public bool HasOtherProxies => ProxyRowsOther.Count > 0;

        /// <summary>
        /// True only when both lists are empty.
        /// </summary>
        public bool HasNoProxies => ProxyRowsCurrent.Count == 0 && ProxyRowsOther.Count == 0;

        /// <summary>Orphaned proxies or leftover temp files exist that a reclaim could remove.</summary>
        public bool HasReclaimable { get; private set; }

        public void RefreshProxyLibrary()
        {
            try
            {
                // The active path is passed in so the scan can tell which row is active. The bound
                // collections are cleared and refilled in place rather than replaced.
                ProxyLibrary.ScanResult scan = ProxyLibrary.Scan(ResolveProxyDir(), SourcePath, _lastProxyPath, _lastMeta?.CplId ?? "", _pictureMxfPaths);
                ProxyRowsCurrent.Clear();
                foreach (ProxyLibraryRow row in scan.Current) ProxyRowsCurrent.Add(row);
                ProxyRowsOther.Clear();
                foreach (ProxyLibraryRow row in scan.Other) ProxyRowsOther.Add(row);
                int total = scan.Current.Count + scan.Other.Count;

                // The debris list and its byte total are replaced with the scan's values;
                // ReclaimOrphanedProxies reads both later.
                _proxyDebris.Clear();
                _proxyDebris.AddRange(scan.DebrisFiles);
                _proxyDebrisBytes = scan.DebrisBytes;
                HasReclaimable = scan.OrphanCount > 0 || _proxyDebris.Count > 0;

                // For example, one current row, two other rows and one orphan give "3 proxies ·
                // <total> total · 1 orphaned (<size> reclaimable)".
                string proxies = total == 0
                    ? "Nothing in the proxy folder."
                    : total + (total == 1 ? " proxy" : " proxies") + " · " + ProxyLibrary.FmtSize(scan.TotalBytes) + " total"
                      + (scan.OrphanCount > 0 ? " · " + scan.OrphanCount + " orphaned (" + ProxyLibrary.FmtSize(scan.OrphanBytes) + " reclaimable)" : "");
                string debris = _proxyDebris.Count > 0
                    ? " · " + _proxyDebris.Count + " leftover temp " + (_proxyDebris.Count == 1 ? "file" : "files") + " (" + ProxyLibrary.FmtSize(_proxyDebrisBytes) + ") from interrupted generations"
                    : "";
                ProxyLibrarySummary = proxies + debris;

                // HasReclaimable has a private setter that does not notify, so its change is
                // raised here along with the computed flags.
                OnPropertyChanged(nameof(HasCurrentProxies));
                OnPropertyChanged(nameof(HasOtherProxies));
                OnPropertyChanged(nameof(HasNoProxies));
                OnPropertyChanged(nameof(HasReclaimable));
                OnPropertyChanged(nameof(ProxyLibrarySummary));
                RefreshPlaylistProxyStatus();
            }
            catch (Exception ex)
            {
                // A failure is only logged, and the summary text keeps its previous value.
                Log("[proxy] library refresh failed: " + ex.Message);
            }
        }

        public void ReclaimOrphanedProxies()
        {
            int orphanCount = 0;
            long orphanBytes = 0L;
            // Works on a copy of both lists, since RefreshProxyLibrary rebuilds them at the end.
            List<ProxyLibraryRow> rows = new List<ProxyLibraryRow>(ProxyRowsCurrent);
            rows.AddRange(ProxyRowsOther);
            foreach (ProxyLibraryRow row in rows)
            {
                // Rows are filtered twice: first by the reclaim policy on the scanned state, then
                // by a fresh sidecar check.
                if (!ProxyReclaim.MayDeleteProxy(row.FilePath, row.SourceState, row.IsActive)) continue;

                // Re-check against the sidecar right now: only a proxy whose source is really gone is reclaimed.
                ProxySidecar sidecar = ProxySidecar.Load(row.FilePath);
                // A proxy with no sidecar, or whose source is not orphaned right now, is skipped.
                if (sidecar == null || sidecar.CheckSource(out _) != ProxySourceState.Orphaned) continue;
                try
                {
                    string sidecarPath = ProxySidecar.SidecarPathFor(row.FilePath);
                    // The proxy and its sidecar are moved together. If the move fails while Trash
                    // is available, a proxy still on disk is skipped and not counted. A proxy
                    // already gone is counted, and the stale sidecar is logged. Without Trash, the
                    // proxy is deleted outright, and a failure there skips counting through the
                    // catch.
                    if (!Trash.MoveToTrash(new[] { row.FilePath, sidecarPath }))
                    {
                        if (Trash.IsAvailable)
                        {
                            if (System.IO.File.Exists(row.FilePath))
                            {
                                Log("[proxy] reclaim: could not move " + row.FilePath + " to the Trash; left it in place");
                                continue;
                            }
                            Log("[proxy] reclaim: moved " + row.FilePath + " to the Trash, but its record " + System.IO.Path.GetFileName(sidecarPath) + " stayed");
                        }
                        else
                        {
                            System.IO.File.Delete(row.FilePath);
                            try { System.IO.File.Delete(sidecarPath); } catch { }
                        }
                    }
                    orphanCount++;
                    // Bytes come from the size recorded at scan time, not from a fresh read of the
                    // file.
                    orphanBytes += row.SizeBytes;
                }
                catch (Exception ex)
                {
                    Log("[proxy] reclaim failed for " + row.FilePath + ": " + ex.Message);
                }
            }

            // Leftover temp files are only touched while no generation is running, since a running one may still own them.
            int debrisCount = 0;
            long debrisBytes = 0L;
            if (!IsGeneratingProxy)
            {
                // The policy receives the current UTC time to decide which recorded debris files
                // to delete.
                foreach (string path in ProxyReclaim.DebrisToDelete(_proxyDebris, DateTime.UtcNow))
                {
                    try
                    {
                        System.IO.FileInfo info = new System.IO.FileInfo(path);
                        if (!info.Exists) continue;
                        // The size is read before the move, because the file is gone afterwards.
                        long size = info.Length;
                        if (!Trash.MoveToTrash(new[] { path }))
                        {
                            if (Trash.IsAvailable)
                            {
                                Log("[proxy] debris reclaim: could not move " + path + " to the Trash; left it in place");
                                continue;
                            }
                            info.Delete();
                        }
                        debrisCount++;
                        debrisBytes += size;
                    }
                    catch (Exception ex)
                    {
                        Log("[proxy] debris reclaim failed for " + path + ": " + ex.Message);
                    }
                }
            }

            // The wording depends on whether Trash is available, not on how each file was handled.
            bool trashed = Trash.IsAvailable;
            Log("[proxy] reclaimed " + orphanCount + " orphaned proxy file(s) (" + ProxyLibrary.FmtSize(orphanBytes) + ") and "
                + Plural(debrisCount, "leftover temp file", null) + " (" + ProxyLibrary.FmtSize(debrisBytes) + ")"
                + (trashed ? ", moved to the Trash" : ", deleted"));
            Status = (trashed ? "Moved " + ProxyLibrary.FmtSize(orphanBytes + debrisBytes) + " to the Trash" : "Reclaimed " + ProxyLibrary.FmtSize(orphanBytes + debrisBytes))
                + " (" + orphanCount + " orphaned, " + debrisCount + " leftover temp)"
                + (trashed && orphanCount + debrisCount > 0 ? "; empty the Trash to free the space." : ".");
            // Rescans so the lists, flags and summary reflect the removals.
            RefreshProxyLibrary();
        }
        #endregion
    }
}
