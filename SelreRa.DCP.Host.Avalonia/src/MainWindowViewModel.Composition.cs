using Avalonia.Controls;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelreRa.Avalonia.Common;
using SelreRa.Core.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SelreRa.Core.DCP;
using Avalonia.Data;
using Avalonia.Threading;
using System.Text;
using System.Linq.Expressions;
using SelreRa.Agent;
using SelreRa.Core;
using System.Collections.Immutable;
using SelreRa.Core.TimedText;
using System.Text.Json;
using Avalonia.Input;
using System.ComponentModel;


namespace SelreRa.DCP.Host.Avalonia
{
    public partial class MainWindowViewModel : ObservableObject
    {
        /// <summary>Clears the loaded validation state so a new Run (or a re‑pick) starts fresh. Keeps the picked folder.</summary>
        private void InvalidatePreviousRun(bool keepLoading = false)
        {
            RunMonitorReset();
            ForgetReview();
            Findings.Clear(); SkippedRows.Clear(); _rowsReport = null; _rowsExecCounts = null; BuildCatalogRows();   // findings tab + FILE rows go blank on a new selection
            // While playout is running, the log and the status text are kept so the playout job's
            // messages survive a package reset.
            if (!IsPlayingOut) LogBuffer.Clear();
            VisibleFindings.Clear(); FindErr = FindWarn = FindInfo = FindNote = 0;
            ResetPillTips();
            ShowAllFindings(); FindingsSummary = null; ResultsPassedLine = null;
            ApplyVerdict(RunVerdict.NotRun);
            HasSuppressed = false; SuppressedSummary = null;
            HasDelivery = false; DeliveryHeadline = null; ClearPackages();
            ConformanceLine = null; ConformanceTip = null; DcncClear();
            MetaRows.Clear(); _lastMeta = null; _lastMetaSource = null;
            _renderedCplIndex = -1; _lastReport = null; _cplPaths = new List<string>();
            _pictureMxfPaths = Array.Empty<string>(); _vfSoundMxfs = Array.Empty<string>(); _vfOvFolder = null; ClearVfPairing(); DropAudioAnalysis(); HasSound = false;
            // New folder → no timed text or reel timing yet.
            _ttTracks = Array.Empty<TimedTextTrack>(); _ttFolder = null; _sidecarTracks.Clear(); _sidecarSets.Clear(); _ttGen++;
            OnPropertyChanged(nameof(TimedTextTracks)); OnPropertyChanged(nameof(HasTimedText));
            RaiseEssenceDependents();
            // The token source may already be disposed by its owner, and that case is ignored.
            try { _proxyCts?.Cancel(); } catch (ObjectDisposedException) { }
            // A validation still running for another folder than the one now picked is superseded: cancel it.
            var folderNow = FullPathOrEmpty(SourcePath);
            // Only a run for a different existing folder is cancelled. Re-picking the same folder,
            // or clearing the path, leaves the current validation running.
            if (folderNow.Length > 0 && !string.Equals(folderNow, _runSource, StringComparison.Ordinal) && Directory.Exists(folderNow) && IsBusy)
                { var ct = _runCts; if (ct != null && !ct.IsCancellationRequested) { _runSupersededByPackageChange = true; try { _runCts.Cancel(); } catch (ObjectDisposedException) { } } }
            _lastProxyPath = null; ProxyProgress = 0; ProxyStatus = null;
            OnPropertyChanged(nameof(LastProxyPath)); OnPropertyChanged(nameof(CanPlayProxy)); OnPropertyChanged(nameof(CanPreview));
            CanExport = false;   // a new / re‑picked package invalidates the last export check
            RaiseReportState(); BuildCatalogRows();
            InfoStripClear(false, keepLoading);              // re‑picked / cleared folder → drop the old read so the foot strip doesn't show stale text
            ExportStatusMessage = null; MetadataText = "";
            if (!IsPlayingOut) Status = "Ready. Pick a DCP folder and Run Validation.";   // a running package job's summary stays
        }

        public string OpenCplId => _lastMeta?.CplId ?? "";

        /// <summary>True when <paramref name="path"/> is the package this window has loaded and the requested
        /// composition is the loaded one. An explicit composition must match the loaded CPL; "no override" accepts
        /// CPL 1, which is the composition every view defaults to.</summary>
        public bool IsCompositionOpen(string path, string cplUuid)
        {
            // The path comparison is ordinal with no normalization. A path spelled differently for
            // the same folder counts as not open.
            if (!string.Equals(SourcePath, path, StringComparison.Ordinal) || _lastMeta == null) return false;
            var want = CompositionPicker.Normalize(cplUuid);
            // An empty requested id accepts only the first composition, index 0. Otherwise the
            // normalized CPL ids must be equal.
            return want.Length > 0 ? CompositionPicker.Normalize(_lastMeta.CplId) == want : SelectedCplIndex == 0;
        }

        /// <summary>Opens a package for Playout: the package and, optionally, the composition it resolved to, with a
        /// position hint for when there is no CPL Id.</summary>
        public void OpenForPlayout(string path, string cplUuid, int hintIndex)
        {
            // The failure fields are reset so an earlier failure for this path is not reported
            // against the new request.
            _playoutCompPath = path; _playoutCompUuid = cplUuid; _playoutCompHint = hintIndex; _playoutCompFailPath = null;
            _playoutCompFailUuid = null; _playoutCompFailWhy = null;
            // Assigning the same path again would not raise a change, so it's cleared first.
            if (string.Equals(SourcePath, path, StringComparison.Ordinal)) SourcePath = "";
            SourcePath = path;   // runs its handler → CPL list → picker → Validate
        }

        /// <summary>Why this package could not be resolved to the one Playout asked for; <see langword="null"/> when
        /// there is no such failure for that package and composition.</summary>
        public string? PlayoutLoadError(string path, string cplUuid)
            => _playoutCompFailPath == path && CompositionPicker.Normalize(_playoutCompFailUuid) == CompositionPicker.Normalize(cplUuid) ? _playoutCompFailWhy : null;

        /// <summary>Holds raised observable properties while a replacement package is loading, until it is released
        /// or the timeout passes.</summary>
        private void BeginPackageSwapHold()
        {
            // The ticket is a generation number. Only a timeout whose ticket is still current may
            // release, so a hold released early, and then started again, is not ended by the older
            // timer.
            if (_swapPending != null) return;        // a replacement is already on hold; its timeout owns the generation
            _swapPending = new();
            var ticket = ++_swapTicket;
            // After 2 seconds the hold is released on the UI thread even if the new package never
            // signalled, so held properties cannot stay stale forever.
            Task.Delay(2000).ContinueWith(_ => Dispatcher.UIThread.Post(() =>
            { if (_swapTicket == ticket) ReleasePackageSwapHold(); }));
        }

        /// <summary>Raises every held property change and ends the hold.</summary>
        private void ReleasePackageSwapHold()
        {
            // This flag is cleared even when nothing is held, so a later timed-text load does not
            // try to release a hold that has already ended.
            _swapWaitsForTt = false;
            var held = _swapPending;
            if (held == null) return;
            // The ticket is bumped before raising, so the pending 2-second timeout sees a stale
            // ticket and does nothing.
            _swapPending = null; _swapTicket++;       // retire the generation first
            foreach (var name in held) base.OnPropertyChanged(new PropertyChangedEventArgs(name));
            RaisePlaybackProxyAction();
        }

        private void RaisePlaybackProxyAction()
        {
            base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(PlaybackProxyActionLabel)));
            base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(CanPlaybackProxyAction)));
            base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(PlaybackProxyActionTip)));
        }

        /// <summary>
        /// While a package swap is on hold, changes to the names in SwapHeld are collected and
        /// dropped here. Each one is raised once on release. Names outside that set still pass
        /// through at once.
        /// </summary>
        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            var held = _swapPending;
            if (held != null)
            {
                var name = e.PropertyName;
                if (name != null && SwapHeld.Contains(name)) { held.Add(name); return; }   // raised once, when the swap releases
            }
            // The playback proxy action is raised only for changes that actually pass through. A
            // held change raises it on release through ReleasePackageSwapHold instead.
            base.OnPropertyChanged(e);
            // The playback proxy action depends on these.
            if (e.PropertyName is nameof(CanPlayProxy) or nameof(IsGeneratingProxy) or nameof(HasEssence) or nameof(IsBatchRunning) or nameof(IsPlayingOut))
                RaisePlaybackProxyAction();
        }

        /// <summary>Records why the host cannot give playout the composition it was asked for, so playout can name
        /// the real reason. Only touches a package that playout asked for.</summary>
        private void FailPlayoutComposition(string path, string why)
        {
            // The swap hold is released before the path check, so a failed load never leaves
            // observable properties held, even for packages that playout did not open.
            ReleasePackageSwapHold();
            if (!string.Equals(_playoutCompPath, path, StringComparison.Ordinal)) return;
            _playoutCompFailPath = path; _playoutCompFailUuid = _playoutCompUuid; _playoutCompFailWhy = why;
        }

        /// <summary>The composition a playout request resolved to, or the first one when the package wasn't opened by playout.</summary>
        private int PickPlayoutComposition(string path, List<string> cpls)
        {
            // A package not opened through OpenForPlayout always starts on CPL 1. Any failure is
            // recorded only for playout-opened packages.
            if (!string.Equals(_playoutCompPath, path, StringComparison.Ordinal)) return 0;   // the package came from elsewhere (eg a drag)
            var (index, outcome) = CompositionPicker.Resolve(cpls, _playoutCompUuid, _playoutCompHint, CompositionPicker.ReadCplId);
            switch (outcome)
            {
                case CompositionPicker.Outcome.Found:
                    return index;
                case CompositionPicker.Outcome.Legacy:
                    // A request with no usable CPL id falls back to the first composition. The
                    // failure branch also returns 0 so the picker still has a valid selection.
                    Log($"[playout] this item was saved before compositions were kept: playing CPL 1 of {cpls.Count}");
                    return 0;
                default:
                    FailPlayoutComposition(path, "its composition (CPL) is no longer in the package");
                    return 0;
            }
        }

        private async Task RefreshCplChoicesAsync(string? value)
        {
            var p = value?.Trim() ?? "";
            // The index is reset to -1 before the list is rebuilt, so that choosing the resolved
            // index later raises a change even when it is 0 again.
            CplChoices.Clear(); SelectedCplIndex = -1;
            // An empty or missing folder ends the swap hold at once, since no later load will
            // release it.
            if (p.Length == 0 || !Directory.Exists(p)) { ReleasePackageSwapHold(); return; }
            InfoStripLoading(p);   // shows "Loading…" instantly for this folder, then the read swaps in
            IsOpening = true;
            try
            {
                var full = Path.GetFullPath(p);
                var assetMap = await Task.Run(() => DcpXmlParser.ReadAssetMap(full));
                var cpls = assetMap.CplPaths;
                // The read ran off the UI thread. If SourcePath changed meanwhile, the results
                // belong to an older folder and are discarded.
                if (!string.Equals(SourcePath?.Trim(), p, StringComparison.Ordinal)) return;   // user switched folders while we were reading
                // A malformed ASSETMAP: say what is wrong and stop there.
                if (assetMap.Error is { } mapProblem) { ShowDocumentProblem(p, mapProblem); FailPlayoutComposition(p, $"its asset map (ASSETMAP) is not well-formed XML ({mapProblem.Where})"); return; }
                _cplPaths = cpls;
                // Choice labels are 1-based, while SelectedCplIndex stays 0-based.
                for (int i = 0; i < cpls.Count; i++) CplChoices.Add($"CPL {i + 1}: {Path.GetFileName(cpls[i])}");
                if (CplChoices.Count > 0) SelectedCplIndex = PickPlayoutComposition(p, cpls);
                else { InfoStripClear(false, false); Status = "No composition (CPL) found in that folder."; FailPlayoutComposition(p, "no composition (CPL) was found in the package"); }
            }
            catch { InfoStripClear(false, false); FailPlayoutComposition(p, "the package's asset map could not be read"); }
            finally { IsOpening = false; }
        }

        // ---- Version File → Original Version pairing ---------------------------------------------------

        /// <summary>Remembers the confirmed OV folders for the loaded Version File, keyed by the VF's CPL Id.</summary>
        private void RememberOv()
        {
            // Nothing is stored without a CPL id to key on or without at least one confirmed OV
            // folder.
            if (string.IsNullOrWhiteSpace(_vfCplId) || _vfOvFolders.Count == 0) return;
            var raw = UserPrefs.Get<string>("ov.remembered", "");
            UserPrefs.Set("ov.remembered", OvMemory.Set(raw, _vfCplId!, _vfOvFolders));
            Log($"[vf] remembered this VF's OV{(_vfOvFolders.Count == 1 ? ": " : "s: ")}{string.Join(", ", _vfOvFolders)}");
        }

        private static bool PathsSame(string a, string b)
        {
            // The paths are compared case-insensitively after resolving them and trimming a
            // trailing '/'. Any path that cannot be resolved compares as different.
            try { return string.Equals(Path.GetFullPath(a).TrimEnd('/'), Path.GetFullPath(b).TrimEnd('/'), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        /// <summary>Whether an original-version chip is worth showing.</summary>
        public bool HasVfOvChip => !string.IsNullOrEmpty(VfOvChip);

        /// <summary>Whether the loaded package is a Version File.</summary>
        internal bool AgentIsVf => _vfCplPath != null;

        /// <summary>The confirmed OV folders. Empty when there are none.</summary>
        internal IReadOnlyList<string> AgentOvFolders => _vfOvFolders;

        /// <summary>The configured OV locations that exist.</summary>
        internal static IReadOnlyList<string> OvSearchRoots()
            => LoadOvLocations().Where(p => { try { return Directory.Exists(p); } catch { return false; } }).ToList();

        internal static IReadOnlyList<string> LoadOvLocations()
        {
            // A sentinel separates "never saved" from a saved empty list. Only when nothing was
            // saved is the legacy library key used in the load.
            var raw = UserPrefs.Get<string>(OvLocationsKey, OvUnset);
            return OvLocations.Load(raw == OvUnset ? null : raw, UserPrefs.Get<string>(OvLegacyLibraryKey, ""));
        }

        internal static void SaveOvLocations(IReadOnlyList<string> list)
            => UserPrefs.Set(OvLocationsKey, OvLocations.Serialize(list));

        /// <summary>Searches the OV locations again for an OV that was missing, after they were extended.</summary>
        internal void RetryVfResolve()
        {
            var src = SourcePath?.Trim() ?? "";
            if (!VfOvMissing || _vfCplPath == null || src.Length == 0) return;
            Log("[vf] looking for the OV again in the OV locations");
            ResolveVfEssenceAsync(src, _vfCplPath, SelectedCplIndex, _vfCplId, Playlist.Where(it => it.IsDcp && !string.IsNullOrWhiteSpace(it.SourcePath)).Select(it => it.SourcePath!).ToList());
        }

        /// <summary>Clears all OV-pairing state so the held / entered folder never bleeds into another package.</summary>
        private void ClearVfPairing()
        {
            VfOvMissing = false; VfOvChip = null; VfBarVisible = false; VfBarMessage = null;
            VfCanConfirm = false; VfStripeWarn = false; VfStripeErr = false; VfLocateLabel = "Change OV…";
            _vfCplPath = null; _vfCplId = null; _vfOvFolders = new List<string>(); _vfOvSources = new List<VfOvSource>(); VfOvTooltip = null;
            RefreshVfOvMetaRows();
        }

        /// <summary>"OV confirmed" — accept the auto-matched pairing.</summary>
        [RelayCommand]
        private void ConfirmOvPairing()
        {
            // Nothing happens while the bar is hidden or shows the hard error state.
            if (!VfBarVisible || VfStripeErr) return;        // nothing auto-matched to confirm / hard failure
            VfCanConfirm = false;
            VfBarVisible = false;
            if (_vfOvFolder != null)
            {
                var folderName = Path.GetFileName(_vfOvFolder);
                VfOvChip = "OK: " + folderName;          // confirmed pairing — it stays on screen
                Log($"[vf] OV confirmed: {folderName}");
                RememberOv();
                Status = $"VF → {folderName} (confirmed)";
            }
        }

        /// <summary>The user picked a candidate OV: re-resolve the essence against just that folder, or else against
        /// the candidate OVs found under it. An incomplete or ambiguous result is reported rather than guessed.</summary>
        public async void ApplyChosenOv(string folder)
            => await ApplyChosenOvAsync(folder);

        public async Task ApplyChosenOvAsync(string folder)
        {
            var src = SourcePath?.Trim() ?? "";
            var cpl = _vfCplPath;
            if (string.IsNullOrWhiteSpace(folder) || string.IsNullOrEmpty(cpl) || src.Length == 0) return;
            Status = "Searching for this VF's OV…";
            try
            {
                var ovRes = await Task.Run(() =>
                {
                    // First: does THIS folder hold the OV?
                    var result = OvResolverIo.ResolveAcross(src, cpl, new[] { folder });
                    // An exact match inside the chosen folder is preferred. The deep scan, limited
                    // to depth 6, runs only when that folder alone does not give a complete
                    // resolution.
                    if (result.IsVf && result.IsComplete && result.ChosenOvFolders.Count > 0) return result;
                    // Otherwise deep-scan this folder for candidate OVs and resolve across them.
                    var candidates = OvResolverIo.DiscoverCandidateFolders(src, null, new[] { folder }, 6);
                    return OvResolverIo.ResolveAcross(src, cpl, candidates);
                });
                // The search ran off the UI thread. If the package changed, its result must not be
                // applied to the new one.
                if (!string.Equals(SourcePath?.Trim(), src, StringComparison.Ordinal)) return;   // user switched folders while we were searching
                var searched = Path.GetFileName(folder.TrimEnd('/'));   // the folder the user pointed at
                if (ovRes.IsVf && ovRes.IsComplete && ovRes.ChosenOvFolders.Count > 0)
                {
                    // Apply the full multi-OV essence set: a Version File may source its reels from several OVs.
                    // The chip shows the first; the whole set is what plays back.
                    _pictureMxfPaths = ovRes.Picture.Where(a => a.Resolved && a.Path != null).Select(a => a.Path!).ToList();
                    _vfSoundMxfs = ovRes.Sound.Where(a => a.Resolved && a.Path != null).Select(a => a.Path!).ToList();
                    _vfOvFolder = ovRes.ChosenOvFolders[0];
                    _vfOvFolders = ovRes.ChosenOvFolders.ToList();
                    var folderName = Path.GetFileName(_vfOvFolder);
                    VfOvChip = "OK: " + folderName;  // resolved by picking, which is conclusive
                    VfBarVisible = false; VfCanConfirm = false; VfStripeErr = false; VfStripeWarn = false;
                    Log("[vf] OV found by search: " + _vfOvFolder);
                    RememberOv();                           // a picked exact OV is a verified match to remember
                    Status = $"VF → {folderName} (found by asset ID; confirmed)";
                    RaiseEssenceDependents();
                }
                else if (ovRes.State == OvPairingState.VfAmbiguous)
                {
                    VfOvChip = "CHOOSE OV";
                    VfBarMessage = $"Found more than one OV under \"{searched}\" that could supply this VF. Point Search at a more specific folder to disambiguate.";
                    VfStripeWarn = true; VfStripeErr = false; VfCanConfirm = false; VfLocateLabel = "Search for OV…"; VfBarVisible = true;
                    Log("[vf] search under " + folder + " -> ambiguous: " + ovRes.Reason);
                }
                else
                {
                    VfOvChip = "OV MISSING";
                    VfBarMessage = $"No Original Version for this VF was found under \"{searched}\". The OV is a separate DCP whose asset map lists the picture and sound files this VF uses. Try a folder higher up, or the drive it was delivered on.";
                    VfStripeErr = true; VfStripeWarn = false; VfCanConfirm = false; VfLocateLabel = "Search for OV…"; VfBarVisible = true;
                    Log("[vf] no OV found under " + folder);
                }
                // Detail rows reflect only the OV result; keep the bar's own messages/states untouched.
                _vfOvSources = ovRes.IsVf && ovRes.IsComplete ? BuildVfOvSources(ovRes) : new List<VfOvSource>();
                RefreshVfOvMetaRows();
                VfOvTooltip = OvTooltipText(ovRes);
            }
            catch (Exception ex) { Log("[vf] OV search failed: " + ex.Message); }
        }

        /// <summary>Folder name + which picture/sound reels came from it (reels given 1-based). Shared by every place the resolution surfaces.</summary>
        private static List<VfOvSource> BuildVfOvSources(OvResolutionResult ovRes)
        {
            var sources = new List<VfOvSource>();
            foreach (var ov in ovRes.ChosenOvFolders)
            {
                // Reel indexes are stored 0-based and shown 1-based, sorted, grouped per OV folder
                // by exact path match.
                var picReels = ovRes.Picture.Where(a => a.Resolved && string.Equals(a.SourceFolder, ov, StringComparison.Ordinal))
                                            .Select(a => a.ReelIndex + 1).OrderBy(x => x).ToList();
                var sndReels = ovRes.Sound.Where(a => a.Resolved && string.Equals(a.SourceFolder, ov, StringComparison.Ordinal))
                                          .Select(a => a.ReelIndex + 1).OrderBy(x => x).ToList();
                string reels = "";
                if (picReels.Count > 0) reels = "picture reel" + (picReels.Count > 1 ? "s " : " ") + string.Join(", ", picReels);
                if (sndReels.Count > 0) reels += (reels.Length > 0 ? "; " : "") + "sound reel" + (sndReels.Count > 1 ? "s " : " ") + string.Join(", ", sndReels);
                sources.Add(new VfOvSource(ov, Path.GetFileName(ov.TrimEnd('/')), reels));
            }
            return sources;
        }

        /// <summary>Reflects the sourced Original Version(s) as rows of the Metadata table.</summary>
        private void RefreshVfOvMetaRows()
        {
            // The removal goes backwards so RemoveAt does not skip rows. Only OV-source rows are
            // replaced, and other metadata rows stay.
            for (int i = MetaRows.Count - 1; i >= 0; i--) if (MetaRows[i].IsOvSource) MetaRows.RemoveAt(i);
            foreach (var s in _vfOvSources)   // empty when the VF isn't resolved to complete OV(s) — see the caller
                MetaRows.Add(new MetaRow { Label = "Source OV", IsOvSource = true, Value = s.Name + (string.IsNullOrEmpty(s.Reels) ? "" : "  —  " + s.Reels), RevealPath = s.Folder, Tip = "This Version File sources essence from this Original Version. Click the path to reveal it in Finder." });
        }

        private string OvTooltipText(OvResolutionResult ovRes)
        {
            if (ovRes.IsVf && ovRes.IsComplete && _vfOvSources.Count > 0)
            {
                var sb = new StringBuilder("Sourcing essence from:");
                foreach (var s in _vfOvSources) sb.Append("\n- " + s.Name + (string.IsNullOrEmpty(s.Reels) ? "" : " (" + s.Reels + ")"));
                return sb.ToString();
            }
            if (ovRes.State == OvPairingState.VfAmbiguous) return "Multiple OVs match — click Search for OV to choose the master.";
            return "OV not found — click Search for OV to point at a folder to search.";
        }

        /// <summary>Reveals a sourced OV folder in Finder; <paramref name="path"/> is the tapped <see cref="MetaRow.RevealPath"/>.</summary>
        [RelayCommand]
        private void RevealOv(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) { return; }
            try { RevealInStorage.Reveal(path!, true); }
            catch (Exception ex) { Log("[vf] reveal OV failed: " + ex.Message); }
        }

        /// <summary>The OV sound MXFs when a VF supplies its own sound, else the CPL's own (main DCP).</summary>
        private IReadOnlyList<string> SelectedSoundMxfs()
        {
            // A non-empty VF sound list takes precedence. Otherwise, with no valid CPL selected,
            // every sound MXF in the folder is used.
            if (_vfSoundMxfs.Count > 0) return _vfSoundMxfs;
            var src = SourcePath?.Trim() ?? "";
            if (src.Length == 0) return Array.Empty<string>();
            int i = SelectedCplIndex;
            return (i < 0 || i >= _cplPaths.Count)
                ? DcpXmlParser.FindAllSoundMxfs(src)
                : DcpXmlParser.FindAllSoundMxfs(_cplPaths[i], src);
        }


        /// <summary>True when picture MXFs are in scope.</summary>
        public bool HasEssence => _pictureMxfPaths.Count > 0;

        /// <summary>True when the loaded metadata belongs to the composition that was last rendered and is picked now.</summary>
        public bool MetaIsCurrent => _lastMeta != null && _renderedCplIndex == Math.Max(0, SelectedCplIndex);

        public long CompositionFrames
            => MetaIsCurrent && _lastMeta is { Fps: > 0 } meta
                ? (long)Math.Round(meta.DurationMs / 1000.0 * meta.Fps)
                : 0;

        public double CompositionFps => _lastMeta?.Fps ?? 0;

        private void RaiseEssenceDependents()
        {
            OnPropertyChanged(nameof(HasEssence));
            OnPropertyChanged(nameof(CanGenerateProxy));
            OnPropertyChanged(nameof(CanPreview));
            OnPropertyChanged(nameof(CanRunExport));
            OnPropertyChanged(nameof(ExportSummary));
            UpdateAudioAvailability();
            OnPropertyChanged(nameof(MixerWhyNone));
        }

        public IReadOnlyList<string> PictureMxfPaths => _pictureMxfPaths;

        public IReadOnlyList<TimedTextTrack> TimedTextTracks => _ttTracks;

        /// <summary>The package folder the loaded tracks came from.</summary>
        internal string? TimedTextFolder => _ttFolder;

        /// <summary>Timed-text tracks exist.</summary>
        public bool HasTimedText => _ttTracks.Count > 0;

        /// <summary>Reel N's start frame in composition time (0-based; reel 1 = 0). 0 while the reel map isn't ready.</summary>
        public long ReelStartFrame(int? reelNumber)
            => reelNumber is > 1 && reelNumber.Value - 1 < _reelStartFrames.Length ? _reelStartFrames[reelNumber.Value - 1] : 0;

        /// <summary>Loads the package's timed-text tracks and reads the reels' start frames off the picture MXFs.</summary>
        private async void LoadTimedTextAsync(string folder)
        {
            // The generation is taken before any await. A later call, or a reset, that bumps
            // _ttGen makes this load give up its result.
            var gen = Interlocked.Increment(ref _ttGen);
            try
            {
                var tracks = await TimedTextService.LoadAllAsync(folder);
                var starts = await Task.Run(() =>
                {
                    // One entry is added per picture MXF before it is read, so the array always
                    // has the same length as _pictureMxfPaths. When no reader factory is set, the
                    // array is empty and every reel start reads as 0.
                    var list = new List<long>();
                    long acc = 0;
                    var open = MxfReaderFactory;
                    if (open != null)
                        foreach (var pic in _pictureMxfPaths)
                        {
                            list.Add(acc);
                            // Reel start frames are a running sum of frame counts in picture-MXF
                            // order: reels of 240, 300 and 180 frames give starts 0, 240 and 540.
                            // A reel that fails to open still gets its start, but adds no frames,
                            // so later reels shift earlier.
                            try { using var r = open(pic); acc += r.FrameCount; if (list.Count == 1 && r.EditRateFps > 0) _compositionFps = r.EditRateFps; }
                            catch { }
                        }
                    return list.ToArray();
                });
                // Each load takes a new generation, and InvalidatePreviousRun bumps it as well, so
                // the result of an older folder or reel pick is dropped here instead of
                // overwriting newer tracks.
                if (gen != _ttGen) return;   // another reel pick or folder won the race
                _reelStartFrames = starts; _ttTracks = tracks; _ttFolder = folder; OnPropertyChanged(nameof(TimedTextTracks)); OnPropertyChanged(nameof(HasTimedText));
                if (_swapWaitsForTt) ReleasePackageSwapHold();
                if (tracks.Count > 0)
                {
                    int events = 0;
                    foreach (var t in tracks) events += t.Events.Length;
                    Log($"[tt] {tracks.Count} timed-text track(s), {events} event(s)");
                    foreach (var t in tracks) LogTrackWarnings(t, t.DisplayLabel);
                }
            }
            catch (Exception ex)
            {
                Log($"[tt] timed-text load skipped: {ex.GetType().Name}: {ex.Message}");
                if (_swapWaitsForTt) ReleasePackageSwapHold();
            }
        }

        /// <summary>Logs at most <see cref="MaxLoggedTtWarnings"/> of a track's parse warnings; the rest are counted.</summary>
        private void LogTrackWarnings(TimedTextTrack t, string label)
        {
            if (t.Warnings.IsDefaultOrEmpty) return;
            Log($"[tt] {label}: {Plural(t.Warnings.Length, "warning")}");
            foreach (var w in t.Warnings.Take(MaxLoggedTtWarnings)) Log($"[tt]   {w}");
            // Warnings beyond the limit are logged only as a count. For example, 25 warnings with
            // a limit of 10 logs 10 lines and then "15 more".
            if (t.Warnings.Length > MaxLoggedTtWarnings) Log($"[tt]   ... and {t.Warnings.Length - MaxLoggedTtWarnings} more (FILE tab)");
        }
    }
}
