/*
 * Covers several panes of the main window: channel probing for the mixer, proxy-folder lookup with
 * a one-time folder move, the device certificate and KDM (key delivery message) handling, the
 * playback-block explanation, check-list commands, tab selection and playlist summaries. KDM work
 * goes through one path: the device certificate is ensured first, a KDM is decrypted with its
 * private key, its keys go into KdmKeyStore and into KdmKeyRows for display, and
 * RecomputeKdmPackageStatus then compares them with the key IDs in _lastMeta. That recompute also
 * lifts a playback block that was set for missing keys once every needed key is held, so it runs
 * after each change to keys, certificate or package metadata.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelreRa.Core.Audio;
using SelreRa.Core.Common;
using SelreRa.Core.DCP;
using SelreRa.Core.IO;
using SelreRa.Core.Playback;
using SelreRa.Avalonia.Common;

namespace SelreRa.DCP.Host.Avalonia;

public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>The bus layout built from the channels read last, for the mixer.</summary>
    [ObservableProperty] private BusLayout? _mixerBusLayout;

    /// <summary>The key the mixer keeps the routing of those channels under: the first sound file's.</summary>
    public string? MixerRoutingKey { get; private set; }

    // Reads the channel labels of a sound file and posts the resolved set to the UI,
    // but only while that sound file is still the one that is open.
    private IPcmFrameReader ProbeChannels(IPcmFrameReader reader, string soundKey)
    {
        // Any failure while probing is only logged, and the reader is always returned unchanged,
        // so a caller can wrap this call around a reader it is opening without the probe breaking
        // the open.
        try
        {
            // A reader that reports no labels is treated as an empty label list, so Resolve works
            // from the channel count and the convention alone.
            var labels = reader.ChannelLabels ?? Array.Empty<string>();
            // Builds a log-only view of the labels: with none it reads "(none)", blank entries
            // show as "(empty)", so labels "L", "", "R" log as "L | (empty) | R".
            var rawLabels = labels.Length == 0
                ? "(none)"
                : string.Join(" | ", labels.Select(x => string.IsNullOrWhiteSpace(x) ? "(empty)" : x));
            Log("[mca] shim reports " + reader.ChannelCount + " channels, raw labels: " + rawLabels);
            var resolved = DcpChannelModel.Resolve(labels, reader.ChannelCount, ChannelConvention.IsdcfDcp);
            Log("[mca] resolved -> " + DcpChannelModel.Describe(resolved));
            var layout = AudioBusModel.AutoLayout(resolved);
            // The sound key may hold several file names separated by newlines; only the first one
            // names the routing entry, so "a.wav\nb.wav" is stored under KeyOf("a.wav").
            var routingKey = RoutingStore.KeyOf(soundKey.Split('\n')[0]);
            // The view-model properties are changed on the UI thread; the resolution and layout
            // work above stays on the calling thread.
            Dispatcher.UIThread.Post(() =>
            {
                // The open key is read when the posted action runs, not when it was queued, so a
                // sound file closed or replaced in between is caught.
                var openKey = _openSoundKey;
                // When nothing is open (null key) the result is still applied; only a different
                // open sound file blocks it.
                if (openKey != null && !string.Equals(openKey, soundKey, StringComparison.Ordinal))
                {
                    Log("[mca] labels read from a sound file that is no longer open; not shown");
                    return;
                }
                ResolvedChannels = resolved;
                MixerRoutingKey = routingKey;
                MixerBusLayout = layout;
                // Records which sound file the shown channel set came from.
                _channelsSource = soundKey;
            });
            // These logs run right after the post is queued, whether or not the UI later applies
            // the result.
            foreach (var channel in resolved)
            {
                if (channel.Provenance == ChannelProvenance.Ambiguous)
                    Log("[mca] channel " + channel.Index + " is AMBIGUOUS: " +
                        string.Join(" or ", channel.Candidates ?? new[] { "?" }) +
                        " — no label and the published conventions disagree");
            }
            Log("[bus] auto-layout -> " + AudioBusModel.Describe(layout));
            // Only warnings and worse are logged; Info-level findings from Validate are dropped.
            foreach (var finding in AudioBusModel.Validate(layout, resolved))
            {
                if (finding.Severity != RoutingSeverity.Info)
                    Log("[bus] " + finding.Severity.ToString().ToUpperInvariant() + " " + finding.Code + ": " +
                        finding.Message);
            }
        }
        catch (Exception ex)
        {
            // Only the message is logged, not the stack trace.
            Log("[mca] probe failed: " + ex.Message);
        }
        return reader;
    }

    /// <summary>
    /// A proxy folder stored in preferences wins; an empty stored value falls back to the default
    /// proxies folder, and the one-time folder move is run first so the stored value is current.
    /// </summary>
    public static string ResolveProxyDir()
    {
        EnsureProxyFolderMoved();
        var dir = UserPrefs.Get<string>("proxy.dir", "");
        if (dir.Length > 0)
            return dir;
        return AppDataPaths.Proxies;
    }

    /// <summary>
    /// Runs at most once per process through _proxyMoveChecked, and at most once per preferences
    /// store through the stored flag, which is only written after the move has run.
    /// </summary>
    private static void EnsureProxyFolderMoved()
    {
        // The lock keeps two threads from running the move at the same time.
        lock (ProxyMoveGate)
        {
            if (_proxyMoveChecked)
                return;
            // Set before the work, so if ProxyFolderMove.Run throws, this process will not try
            // again, but the stored flag is not written and the next launch will.
            _proxyMoveChecked = true;
            if (UserPrefs.Get<int>("proxy.dir.dorsadex", 0) == 1)
                return;
            var result = ProxyFolderMove.Run(AppDataPaths.LegacyProxies, AppDataPaths.Proxies,
                UserPrefs.Get<string>("proxy.dir", ""), AppDataPaths.Root);
            // The stored folder is only written back when the move reports a different value than
            // the one stored.
            if (result.StoredDir != UserPrefs.Get<string>("proxy.dir", ""))
                UserPrefs.Set<string>("proxy.dir", result.StoredDir);
            var notes = new List<string>(result.Notes);
            if (result.Moved > 0)
            {
                // Remembered preference paths under the legacy proxies folder are rewritten only
                // when files were actually moved.
                var repointed = UserPrefs.RewritePathPrefix(AppDataPaths.LegacyProxies, AppDataPaths.Proxies);
                if (repointed > 0)
                    notes.Add("repointed " + repointed + " remembered proxy path(s) to the new folder");
            }
            // Marks the move as done for good, and Flush writes it out at once.
            UserPrefs.Set<int>("proxy.dir.dorsadex", 1);
            UserPrefs.Flush();
            // Keeps the move's notes, plus the repoint note when there is one, for later display.
            ProxyMoveNotes = notes;
        }
    }

    public static string ResolveAppSupportDir() => AppDataPaths.Root;

    /// <summary>
    /// The device certificate and private key files live in a "device-cert" folder under the app
    /// data root; RestoreKdmSession looks for them there.
    /// </summary>
    public static string ResolveDeviceCertDir() => Path.Combine(ResolveAppSupportDir(), "device-cert");

    // Device certificate (Certificate Chain — Device)
    public bool HasDeviceCertError => DeviceCertError.Length > 0;

    /// <summary>
    /// The four signer flags are read from KdmSignerLine and KdmSignerTone: an empty line makes all
    /// four false, an empty tone makes only Plain true, and a tone other than "verified",
    /// "advisory" or "mismatch" makes none true.
    /// </summary>
    public bool KdmSignerIsPlain => KdmSignerLine.Length > 0 && KdmSignerTone.Length == 0;

    public bool KdmSignerIsVerified => KdmSignerLine.Length > 0 && KdmSignerTone == "verified";

    public bool KdmSignerIsAdvisory => KdmSignerLine.Length > 0 && KdmSignerTone == "advisory";

    public bool KdmSignerIsMismatch => KdmSignerLine.Length > 0 && KdmSignerTone == "mismatch";

    public KdmSignerLink KdmSignerLinkValue { get; private set; }

    /// <summary>
    /// Builds the signer line from the open package path, its metadata and the KDMs loaded so far;
    /// with no link, both the line and the tone become empty strings.
    /// </summary>
    private void RecomputeKdmSignerLine()
    {
        var link = KdmSignerLinks.ForOpenPackage(SourcePath, _lastMeta, _loadedKdms);
        KdmSignerLinkValue = link;
        KdmSignerTone = "";
        KdmSignerLine = link?.Text ?? "";
        KdmSignerTone = link?.ReportClass ?? "";
        // The four flags are computed properties, so their change notices are raised by hand after
        // the line and tone are set.
        OnPropertyChanged(nameof(KdmSignerIsPlain));
        OnPropertyChanged(nameof(KdmSignerIsVerified));
        OnPropertyChanged(nameof(KdmSignerIsAdvisory));
        OnPropertyChanged(nameof(KdmSignerIsMismatch));
    }

    // Empty-list recovery. A left rail that shows a window toggle and a slow
    // warning and nothing else is a LIST THAT FAILED TO BUILD, and a catalog row
    // that dies mid-render leaves exactly that face while the rest of the window
    // works. This pane rebuilds the rows on demand and LEAVES A TRACE when it has to.

    [RelayCommand]
    private void DisableAll()
    {
        // Turning every category off can leave the check list empty, so the rows are rebuilt
        // afterwards if needed.
        foreach (var category in Categories)
            category.IsOn = false;
        EnsureCheckRows();
    }

    /// <summary>
    /// Does nothing while any group exists; it only acts on an empty list.
    /// </summary>
    private void EnsureCheckRows()
    {
        if (CheckGroups.Count > 0)
            return;
        try
        {
            // The last report, with its execution counts, is preferred, so rebuilt rows keep their
            // results; with no report the rows come from the check catalog.
            if (_rowsReport != null)
                BuildCheckRows(_rowsReport, _rowsExecCounts);
            else
                BuildCatalogRows();
            Log("[checks] the list was empty; rebuilt it (" + CheckGroups.Count + " categories)");
        }
        catch (Exception ex)
        {
            // The full exception, including its stack trace, is logged, and the list stays empty.
            Log("[checks] rebuilding the empty list failed: " + ex);
        }
    }

    [RelayCommand]
    private void DisableSlow()
    {
        // The rows are made to exist first, so the row sync below has rows to update.
        EnsureCheckRows();
        foreach (var name in CheckCategoryService.GetAllKnownCheckNames()
                                 .Where(p => CheckCategoryService.IsSlowCheck(p)))
        {
            // Each slow check is turned off through the normal toggle handler, then every row with
            // that name in any group is set to off, so a check listed in more than one group
            // changes in each of them.
            OnCheckToggled(name, false);
            foreach (var group in CheckGroups)
                foreach (var row in group.Checks)
                    if (row.Name == name)
                        row.SyncIsOn(false);
        }
    }

    [RelayCommand]
    private void CollapseAll()
    {
        foreach (var group in CheckGroups)
            group.IsExpanded = false;
    }

    [RelayCommand]
    private void ExpandAll()
    {
        foreach (var group in CheckGroups)
            group.IsExpanded = true;
    }

    /// <summary>
    /// Loads or creates the device certificate lazily; once it is held, later calls return at once.
    /// </summary>
    public void EnsureDeviceCert()
    {
        if (_deviceCert != null)
            return;
        try
        {
            // If LoadOrCreate throws, _deviceCert stays null, so the next call tries again.
            _deviceCert = DeviceCertChain.LoadOrCreate(ResolveAppSupportDir(), Log);
            ApplyDeviceCertFacts();
        }
        catch (Exception ex)
        {
            DeviceCertReady = false;
            DeviceCertError = ex.Message;
            // The subject shows a short note, and the message itself goes to DeviceCertError,
            // which turns HasDeviceCertError on.
            DeviceCertSubject = "(unavailable — see message below)";
            Log("[kdm] device certificate problem: " + ex.Message);
        }
    }

    /// <summary>
    /// Expects _deviceCert to be set; both callers only call it after a successful load or
    /// regeneration.
    /// </summary>
    private void ApplyDeviceCertFacts()
    {
        DeviceCertReady = true;
        DeviceCertError = "";
        DeviceCertSubject = _deviceCert.SubjectName;
        DeviceCertThumbprint = _deviceCert.PublicKeyThumbprint;
        // Applies only when the environment variable is "1" and no Info.plist exists one folder
        // above the app base directory.
        if (Environment.GetEnvironmentVariable("SELRERA_DEV_PLACEHOLDER_CERT") == "1"
            && !File.Exists(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Info.plist"))))
        {
            DeviceCertSubject
                = "O=DorsaDex, OU=SelreRa-DCP, CN=SM.SelreRaDCP.Example-Mac, dnQualifier=\"AAAAAAAAAAAAAAAAAAAAAAAAAAA=\"";
            DeviceCertThumbprint = "AAAAAAAAAAAAAAAAAAAAAAAAAAA=";
        }
        // Development only.
        if (Environment.GetEnvironmentVariable("SELRERA_DEV_KDM_DEMO") == "1"
            && KdmKeyRows.Count == 0
            && !File.Exists(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Info.plist"))))
        {
            KdmKeyRows.Add(new KdmKeyRow
            {
                KeyType = "MDIK",
                KeyId = "00000000-0000-4000-8000-000000000001",
                MatchesOpenPackage = true,
                ValidityState = KdmValidity.Valid,
                ValidityPhrase = "valid until 2027-01-14"
            });
            KdmKeyRows.Add(new KdmKeyRow
            {
                KeyType = "MDAK",
                KeyId = "00000000-0000-4000-8000-000000000002",
                MatchesOpenPackage = false,
                ValidityState = KdmValidity.Expiring,
                ValidityPhrase = "expires 2026-11-20"
            });
            KdmKeyRows.Add(new KdmKeyRow
            {
                KeyType = "MDSK",
                KeyId = "00000000-0000-4000-8000-000000000003",
                MatchesOpenPackage = false,
                ValidityState = KdmValidity.Expired,
                ValidityPhrase = "expired 2026-10-01"
            });
            // HasKdmKeys and KdmNoKeys are computed from the collections, so they are notified by
            // hand after rows change.
            OnPropertyChanged(nameof(HasKdmKeys));
            OnPropertyChanged(nameof(KdmNoKeys));
        }
        // Validity shows both bounds as invariant yyyy-MM-dd dates joined by "  to  ".
        DeviceCertValidity = _deviceCert.NotBefore.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "  to  " +
                             _deviceCert.NotAfter.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Order matters: the certificate must exist before remembered KDMs can be decrypted, and the
    /// status is recomputed last so it sees the restored keys.
    /// </summary>
    public void RefreshKdmState()
    {
        EnsureDeviceCert();
        RestoreKdmSession();
        RecomputeKdmPackageStatus();
    }

    /// <summary>
    /// Decrypts the KDMs remembered from earlier sessions with the device private key, loads their
    /// keys into the key store and rows, and removes from disk the entries that could not be
    /// restored.
    /// </summary>
    private void RestoreKdmSession()
    {
        if (_kdmSessionRestored)
            return;
        // The flag is set before any early return, so a launch with nothing to restore does not
        // try again until RegenerateDeviceCert resets it.
        _kdmSessionRestored = true; // once per session, even when there is nothing to restore
        var root = ResolveAppSupportDir();
        var certDir = ResolveDeviceCertDir();
        // FIRST launch: no certificate on disk yet.
        if (!File.Exists(Path.Combine(certDir, "device-certificate.pem"))
            || !File.Exists(Path.Combine(certDir, "device-private-key.pem")))
            return;
        EnsureDeviceCert();
        if (_deviceCert == null)
            return;

        var refs = KdmSessionStore.Load(root);
        if (refs.Count == 0)
            return;

        // Key IDs the open package needs, compared without regard to case, so each restored row
        // can be marked as matching it.
        var needs = new HashSet<string>(_lastMeta?.KeyIds ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        var now = DateTimeOffset.UtcNow;
        int keyCount = 0, kdmCount = 0;
        var survivors = new List<KdmSessionRef>();
        var restoredRows = new List<KdmKeyRow>();
        string firstTitle = null;

        foreach (var kdmRef in refs)
        {
            // A missing file is simply left out of survivors, which drops its entry when the list
            // is saved.
            if (!File.Exists(kdmRef.Path)) // KDM deleted since: nothing to restore, drop it.
                continue;
            try
            {
                var doc = KdmDocument.Load(kdmRef.Path);
                var result = doc.Decrypt(_deviceCert.PrivateKey);
                if (!result.Ok)
                    continue; // Not ours any more (certificate regenerated): drop it.
                // Each decrypted key goes into the shared key store right away, and its row is
                // collected so the shown list is replaced in one go below.
                foreach (var key in result.Keys)
                {
                    KdmKeyStore.Add(key.KeyId, key.AesKey);
                    var state = KdmValidityEval.Evaluate(key.NotBefore, key.NotAfter, now, out var phrase);
                    restoredRows.Add(new KdmKeyRow
                    {
                        KeyType = key.KeyType.Length > 0 ? key.KeyType : "key",
                        KeyId = key.KeyId,
                        MatchesOpenPackage = needs.Contains(key.KeyId),
                        ValidityState = state,
                        ValidityPhrase = phrase
                    });
                    keyCount++;
                }

                // Only the first restored KDM's content title is kept, for use as the loaded
                // title.
                if (firstTitle == null)
                    firstTitle = doc.ContentTitleText;
                RememberLoadedKdm(doc, result);
                survivors.Add(kdmRef);
                kdmCount++;
            }
            catch
            {
                // An unreadable remembered KDM is dropped below, not reported: a
                // restore-on-launch popup would be noise for a file the user may have moved.
            }
        }

        // The session list is rewritten only when at least one entry was dropped; otherwise the
        // file is left alone.
        if (survivors.Count != refs.Count) // Drop the stale/deleted ones from disk.
            KdmSessionStore.Save(root, survivors);
        // The shown rows are replaced only when at least one key was restored; KDMs that decrypt
        // but carry no keys stay remembered without changing the rows.
        if (keyCount > 0)
        {
            KdmKeyRows.Clear();
            foreach (var row in restoredRows)
                KdmKeyRows.Add(row);
            // A title that is already set, for example from a KDM loaded in this session, is kept.
            if (string.IsNullOrEmpty(LoadedKdmTitle))
                LoadedKdmTitle = firstTitle ?? "";
            KdmStatus = "Restored " + Plural(keyCount, "content key", null) + " from " + kdmCount +
                        " remembered KDM(s) on this device.";
            OnPropertyChanged(nameof(HasKdmKeys));
            OnPropertyChanged(nameof(KdmNoKeys));
            Log("[kdm] restored " + keyCount + " content key(s) from " + kdmCount + " remembered KDM(s).");
        }
    }

    /// <summary>
    /// A new package reloads its review, tries the session restore only for encrypted packages (it
    /// runs at most once until reset), and recomputes the key status against the new key IDs.
    /// </summary>
    private void OnPackageMetaChanged(DcpMetadata meta)
    {
        LoadReviewForPackage(SourcePath, meta);
        if (meta.Encrypted)
            RestoreKdmSession();
        RecomputeKdmPackageStatus();
    }

    public void RegenerateDeviceCert()
    {
        // Generate BEFORE releasing: a failed regeneration leaves everything exactly as it was.
        try
        {
            // If Regenerate throws, none of the steps below run, so the old certificate, keys and
            // rows stay as they were.
            _deviceCert = DeviceCertChain.Regenerate(ResolveAppSupportDir(), Log);
            ApplyDeviceCertFacts();
            KdmKeyRows.Clear();
            // Keys from KDMs issued to the previous certificate are dropped from memory, the shown
            // rows and the loaded-KDM list.
            KdmKeyStore.Clear();
            _loadedKdms.Clear();
            OnPropertyChanged(nameof(HasKdmKeys));
            OnPropertyChanged(nameof(KdmNoKeys));
            // The remembered KDM list on disk is kept; resetting the flag lets a later restore
            // pass try each entry again and drop those that no longer decrypt.
            _kdmSessionRestored = false;
            LoadedKdmTitle = "";
            KdmStatus = "New device identity created. Re-issue KDMs against it.";
            RecomputeKdmPackageStatus();
        }
        catch (Exception ex)
        {
            Log("[kdm] regenerate failed: " + ex.Message);
            KdmStatus = "Could not regenerate the device identity: " + ex.Message;
        }
    }

    /// <summary>
    /// Returns true only when the chain PEM was written; each outcome is also shown in KdmStatus.
    /// </summary>
    public bool ExportDeviceCertChain(string path)
    {
        EnsureDeviceCert();
        if (_deviceCert == null)
        {
            KdmStatus = "No device certificate to export.";
            return false;
        }

        try
        {
            SafeOutput.WriteAllText(path, _deviceCert.ReadChainPem());
            KdmStatus = "Exported device certificate chain to " + path;
            Log("[kdm] exported device certificate chain to " + path);
            return true;
        }
        catch (Exception ex)
        {
            KdmStatus = "Export failed: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Returns the chain as PEM text, or an empty string when there is no certificate or reading
    /// the chain fails.
    /// </summary>
    public string DeviceCertChainPem()
    {
        EnsureDeviceCert();
        try
        {
            return _deviceCert?.ReadChainPem() ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Loads one KDM file, decrypts it with the device private key, replaces the shown key rows
    /// with its keys and remembers the file for the next session.
    /// </summary>
    public void LoadKdm(string path)
    {
        EnsureDeviceCert();
        if (_deviceCert == null)
        {
            // DeviceCertError holds the reason set by EnsureDeviceCert when the certificate could
            // not be loaded.
            KdmStatus = "Cannot load a KDM without a device certificate: " + DeviceCertError;
            return;
        }

        KdmDocument doc;
        try
        {
            doc = KdmDocument.Load(path);
        }
        catch (Exception ex)
        {
            KdmStatus = ex.Message;
            Log("[kdm] load failed: " + ex.Message);
            return;
        }

        var result = doc.Decrypt(_deviceCert.PrivateKey);
        // The rows are cleared before the result is checked, so a KDM that yields no keys leaves
        // the list empty, while keys already in KdmKeyStore from earlier KDMs stay held.
        KdmKeyRows.Clear();
        if (!result.Ok)
        {
            // The title of a failed KDM is still shown, so the user can see which composition it
            // was for.
            LoadedKdmTitle = doc.ContentTitleText;
            KdmStatus = result.Error ?? "This KDM yielded no usable keys.";
            Log("[kdm] " + KdmStatus);
            OnPropertyChanged(nameof(HasKdmKeys));
            OnPropertyChanged(nameof(KdmNoKeys));
            RecomputeKdmPackageStatus();
            return;
        }

        // Compared without regard to case, as in RestoreKdmSession, so a key ID in different case
        // still counts as matching the open package.
        var needs = new HashSet<string>(_lastMeta?.KeyIds ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        var now = DateTimeOffset.UtcNow;
        foreach (var key in result.Keys)
        {
            KdmKeyStore.Add(key.KeyId, key.AesKey);
            var state = KdmValidityEval.Evaluate(key.NotBefore, key.NotAfter, now, out var phrase);
            KdmKeyRows.Add(new KdmKeyRow
            {
                KeyType = key.KeyType.Length > 0 ? key.KeyType : "key",
                KeyId = key.KeyId,
                MatchesOpenPackage = needs.Contains(key.KeyId),
                ValidityState = state,
                ValidityPhrase = phrase
            });
        }

        OnPropertyChanged(nameof(HasKdmKeys));
        OnPropertyChanged(nameof(KdmNoKeys));
        LoadedKdmTitle = doc.ContentTitleText;
        RememberLoadedKdm(doc, result);
        // The load time is stored as an ISO 8601 round-trip string with the path and title, so the
        // file can be restored next launch.
        KdmSessionStore.Remember(ResolveAppSupportDir(), path, doc.ContentTitleText,
            now.ToString("o", CultureInfo.InvariantCulture));
        KdmStatus = "Loaded " + Plural(result.Keys.Count, "content key", null) + " from " +
                    Path.GetFileName(path) + (doc.IsValidAt(now) == false
                        ? "  (OUTSIDE its validity window right now)"
                        : "") + ".";
        Log("[kdm] " + KdmStatus);
        RecomputeKdmPackageStatus();
        // The playlist is checked again with the new keys, but not during playout.
        if (!IsPlayingOut)
            RepreflightPlaylist();
    }

    /// <summary>
    /// Drops all keys from memory and saves an empty session list, so nothing is restored on the
    /// next launch.
    /// </summary>
    public void ReleaseKdmKeys()
    {
        KdmKeyStore.Clear();
        KdmSessionStore.Save(ResolveAppSupportDir(), new List<KdmSessionRef>());
        KdmKeyRows.Clear();
        _loadedKdms.Clear();
        LoadedKdmTitle = "";
        KdmStatus = "Released all content keys and forgot the remembered KDM(s).";
        OnPropertyChanged(nameof(HasKdmKeys));
        OnPropertyChanged(nameof(KdmNoKeys));
        RecomputeKdmPackageStatus();
        if (!IsPlayingOut)
            RepreflightPlaylist();
        Log("[kdm] released all content keys and cleared the remembered-KDM list.");
    }

    // Playback blocked: why, and how to unblock.

    public bool HasPlaybackBlocked => PlaybackBlockedReason != null;

    public bool HasPlaybackWarning => PlaybackWarning != null;

    public bool HasHeaderNotice => HeaderNotice != null;

    /// <summary>
    /// Defaults to -70 dB when no level is set, then clamped by SilenceRegions.
    /// </summary>
    public double SilenceLevel => SilenceRegions.ClampLevel((double)(SilenceLevelDb ?? -70m));

    /// <summary>
    /// Defaults to 2 seconds when no minimum is set, then clamped by SilenceRegions.
    /// </summary>
    public double SilenceMin => SilenceRegions.ClampMinSeconds((double)(SilenceMinSeconds ?? 2m));

    /// <summary>
    /// Returns null when no report exists yet; otherwise a CSV of the last report with its metadata
    /// and context.
    /// </summary>
    internal string SupportReportCsv()
    {
        var report = _lastReport;
        return report == null
            ? null
            : DcpReportExport.BuildCsvReportFull(report, _lastMeta, ReportContextFor(report));
    }

    /// <summary>
    /// Counts how many of the package's key IDs are in the key store, so with 3 needed and 2 held,
    /// Explain gets (true, 3, 2, error).
    /// </summary>
    public void ReportDirectOpenFailure(string error)
    {
        var needs = _lastMeta?.KeyIds ?? Array.Empty<string>();
        var have = needs.Count(KdmKeyStore.Contains);
        PlaybackBlockedReason = PlaybackBlockExplainer.Explain(
            _lastMeta?.Encrypted == true, needs.Count, have, error);
        PlaybackBlockedByKdm = _lastMeta?.Encrypted == true;
        // Remembers whether the block is due to keys, so RecomputeKdmPackageStatus can lift it
        // once the keys arrive.
        _playbackBlockedForKeys = PlaybackBlockExplainer.IsKeyBlock(
            _lastMeta?.Encrypted == true, needs.Count, have);
        Status = PlaybackBlockedReason;
        Log("[direct] blocked: " + PlaybackBlockedReason);
    }

    /// <summary>
    /// Returns true and sets the block only for an encrypted package that lists key IDs and is
    /// missing at least one of them: with 2 needed and 1 held it blocks, while with none listed or
    /// all held it returns false.
    /// </summary>
    public bool BlockDirectForMissingKeys()
    {
        if (_lastMeta?.Encrypted != true)
            return false;
        var keyIds = _lastMeta.KeyIds ?? Array.Empty<string>();
        if (keyIds.Count == 0 || keyIds.All(KdmKeyStore.Contains))
            return false;
        // A null error asks Explain for a reason built from the key counts alone.
        ReportDirectOpenFailure(null);
        return true;
    }

    public void ClearPlaybackBlocked()
    {
        ClearPlaybackBlocked("Ready.");
    }

    /// <summary>
    /// The new status text comes from StatusAfterUnblock, given the old reason, the current status
    /// and nowTrue; when that returns null, Status is left as it is.
    /// </summary>
    private void ClearPlaybackBlocked(string nowTrue)
    {
        var reason = PlaybackBlockedReason;
        PlaybackBlockedReason = null;
        PlaybackBlockedByKdm = false;
        _playbackBlockedForKeys = false;
        var replacement = PlaybackBlockExplainer.StatusAfterUnblock(reason, Status, nowTrue);
        if (replacement != null)
            Status = replacement;
    }

    [RelayCommand]
    private void OpenKdmTools() => SelectTab("Kdm");

    // Recompute the package/KDM status line and the missing-keys list.
    private void RecomputeKdmPackageStatus()
    {
        // The signer line is refreshed first, and the missing-key rows are rebuilt from scratch on
        // every call.
        RecomputeKdmSignerLine();
        MissingKeyRows.Clear();
        var meta = _lastMeta;
        if (meta == null)
        {
            // With no metadata, HasPackageProblem decides whether the CPL failed to read or no
            // package is open.
            KdmPackageStatus = HasPackageProblem
                ? "The open package's composition (CPL) could not be read, so the content keys it "
                  + "needs are unknown."
                : "No package open.";
            OnPropertyChanged(nameof(HasMissingKeys));
            OnPropertyChanged(nameof(KdmNoKeys));
            return;
        }

        var keyIds = meta.KeyIds ?? Array.Empty<string>();
        // A package that is not marked encrypted, or lists no key IDs, needs no KDM, and no
        // missing rows are listed.
        if (!meta.Encrypted || keyIds.Count == 0)
        {
            KdmPackageStatus = "The open package is not encrypted — no KDM required.";
            OnPropertyChanged(nameof(HasMissingKeys));
            OnPropertyChanged(nameof(KdmNoKeys));
            return;
        }

        int have = 0;
        // Each key ID not in the store gets a missing row: with 4 IDs and 3 held, have is 3 and
        // one missing row is listed.
        foreach (var kid in keyIds)
        {
            if (KdmKeyStore.Contains(kid))
            {
                have++;
            }
            else
            {
                MissingKeyRows.Add(new KdmMissingRow { KeyId = kid });
            }
        }

        OnPropertyChanged(nameof(HasMissingKeys));
        OnPropertyChanged(nameof(KdmNoKeys));
        KdmPackageStatus = have == keyIds.Count
            ? "Encrypted package: all " + Plural(keyIds.Count, "content key", null) +
              " held — essence decodes on playback."
            : "Encrypted package needs " + Plural(keyIds.Count, "key", null) + "; " + have + " held. Load the " +
              "KDMs carrying the " + Plural(MissingKeyRows.Count, "missing key", null) + " listed below.";
        // A block set for missing keys is lifted as soon as the explainer says the held count is
        // enough, and the new package status becomes the status text.
        if (_playbackBlockedForKeys
            && PlaybackBlockExplainer.KeyBlockLifted(meta.Encrypted, keyIds.Count, have))
            ClearPlaybackBlocked(KdmPackageStatus);
    }

    [RelayCommand]
    private void EnableAll()
    {
        // Turning every category on may start from an empty list, so the rows are rebuilt
        // afterwards if needed.
        foreach (var category in Categories)
            category.IsOn = true;
        EnsureCheckRows();
    }

    /// <summary>
    /// Tab names are compared ordinally with case, and these flags are computed, so they change
    /// only through property notices raised when ActiveTab changes.
    /// </summary>
    public bool IsMetadataTab => string.Equals(ActiveTab, "Metadata");

    public bool IsDcncTab => string.Equals(ActiveTab, "Dcnc");

    public bool IsChecksTab => string.Equals(ActiveTab, "Checks");

    public bool IsPreviewTab => string.Equals(ActiveTab, "Preview");

    public bool IsResultsTab => string.Equals(ActiveTab, "Results");

    public bool IsToolsTab => string.Equals(ActiveTab, "Tools");

    public bool IsPlaylistTab => string.Equals(ActiveTab, "Playlist");

    /// <summary>
    /// A tools section counts as shown only while the Tools tab itself is active.
    /// </summary>
    public bool IsToolsProxies => IsToolsTab && string.Equals(ToolsSection, "Proxies");

    public bool IsToolsKdm => IsToolsTab && string.Equals(ToolsSection, "Kdm");

    public bool IsToolsExport => IsToolsTab && string.Equals(ToolsSection, "Export");

    [RelayCommand]
    private void SelectTab(string tab)
    {
        // Unknown tab names are ignored; a tools section name selects that section and switches to
        // the Tools tab, which is how OpenKdmTools reaches the KDM pane.
        if (tab == "Metadata" || tab == "Playlist" || tab == "Dcnc" || tab == "Checks" || tab == "Results" ||
            tab == "Preview" || tab == "Tools")
            ActiveTab = tab;
        else if (tab == "Proxies" || tab == "Kdm" || tab == "Export")
        {
            ToolsSection = tab;
            ActiveTab = "Tools";
        }
    }

    [RelayCommand]
    private void SelectToolsSection(string section)
    {
        // Unknown section names leave the section unchanged.
        if (section == "Proxies" || section == "Kdm" || section == "Export")
            ToolsSection = section;
    }

    public bool HasKdmKeys => KdmKeyRows.Count > 0;

    public IReadOnlyList<LoadedKdm> LoadedKdms => _loadedKdms;

    /// <summary>
    /// A KDM with the same non-empty message ID (any case) replaces the earlier entry, which moves
    /// it to the end of the list; KDMs with an empty message ID are always appended.
    /// </summary>
    private void RememberLoadedKdm(KdmDocument doc, KdmDecryptResult result)
    {
        var loaded = LoadedKdm.From(doc, result);
        _loadedKdms.RemoveAll(x =>
            string.Equals(x.MessageId, loaded.MessageId, StringComparison.OrdinalIgnoreCase) && x.MessageId.Length > 0);
        _loadedKdms.Add(loaded);
    }

    public bool HasMissingKeys => MissingKeyRows.Count > 0;

    /// <summary>
    /// True only when no keys are shown and none are listed as missing.
    /// </summary>
    public bool KdmNoKeys => !HasKdmKeys && !HasMissingKeys;

    public bool HasPlaylist => Playlist.Count > 0;

    public int PlaylistCount => Playlist.Count;

    public string PlaylistRuntimeDisplay
    {
        get
        {
            // Durations are summed in milliseconds; hours are written from TotalHours so a show
            // over a day keeps counting: 3,725,000 ms gives "01:02:05", and 90,000,000 ms gives
            // "25:00:00".
            double totalMs = 0d;
            foreach (var item in Playlist)
                totalMs += item.DurationMs;
            var runtime = TimeSpan.FromMilliseconds(totalMs);
            return ((int)runtime.TotalHours).ToString("00") + runtime.ToString(@"\:mm\:ss");
        }
    }

    public string PlaylistSummary =>
        Playlist.Count != 0
            ? Plural(Playlist.Count, "item", null) + "  ·  " + PlaylistRuntimeDisplay + " total runtime"
            : "Empty — add the loaded DCP, black spacing or a test pattern to build a show.";

    /// <summary>
    /// An empty playlist is never reported as unsaved, even when marked dirty.
    /// </summary>
    public bool HasUnsavedPlaylist => PlaylistDirty && Playlist.Count > 0;

    public event Action PlaylistStructureChanged;
}
