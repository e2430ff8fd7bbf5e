/*
 * Serves agent calls against the playlist the operator sees. Each public member moves onto the
 * Avalonia UI thread and runs Guard. It then edits through the view model, writes one "[agent]"
 * line through the note callback and returns a snapshot made by State or ItemOf. Edits that need a
 * DCP package first read it on a pool thread with a 30-second limit. They then re-validate against
 * the playlist as it now stands, and FollowAsync waits up to the caller's time for the view model
 * to swap the pending row.
 */
using Avalonia.Threading;
using SelreRa.Agent;
using SelreRa.Core.DCP;
using static SelreRa.Core.Imaging.TestPatterns;

namespace SelreRa.DCP.Host.Avalonia;

/// <summary>
/// Drives the app's own show playlist — one code path whether the operator or the
/// agent makes the change. Every mutation routes through the view model's own
/// commands and guards. Authority is checked twice because adding a dcp item opens a
/// package between the check the handler made and the change itself.
/// </summary>
sealed class PlaylistActions : IAppPlaylist
{
    readonly MainWindowViewModel _vm;
    /// <summary>
    /// Supplies the deck state that the show-lock policy judges on every Guard call.
    /// </summary>
    readonly Func<DeckState> _deck;
    readonly Func<AppShowState> _show;
    /// <summary>
    /// Runs the pre-show check, with the flag choosing proxies, and returns its problems with the
    /// playlist version and item count it checked.
    /// </summary>
    readonly Func<bool, Task<(IReadOnlyList<ShowPreflightProblem> Problems, long Version, int Items)>> _preflight;
    /// <summary>
    /// Receives each "[agent] …" log line after a change has been made.
    /// </summary>
    readonly Action<string> _note;

    public PlaylistActions(
        MainWindowViewModel vm,
        Func<DeckState> deck,
        Func<AppShowState> show,
        Func<bool, Task<(IReadOnlyList<ShowPreflightProblem> Problems, long Version, int Items)>> preflight,
        Action<string> note)
    {
        _vm = vm;
        _deck = deck;
        _show = show;
        _preflight = preflight;
        _note = note;
    }

    /// <summary>
    /// Runs f inline when already on the UI thread and otherwise blocks until the dispatcher has
    /// run it, so the synchronous members work from any thread.
    /// </summary>
    static T OnUi<T>(Func<T> f) => Dispatcher.UIThread.CheckAccess() ? f() : Dispatcher.UIThread.Invoke(f);

    public AppPlaylistState Current() => OnUi(State);

    /// <summary>
    /// Must run on the UI thread; the total is the sum of every row's DurationMs, for example rows
    /// of 5000 and 12000 ms give 17000.
    /// </summary>
    AppPlaylistState State()
    {
        var items = new List<AppPlaylistItem>(_vm.Playlist.Count);
        double total = 0;
        for (var i = 0; i < _vm.Playlist.Count; i++)
        {
            items.Add(ItemOf(_vm.Playlist[i], i));
            total += _vm.Playlist[i].DurationMs;
        }
        return new AppPlaylistState(items, _vm.PlaylistVersion, _vm.HasUnsavedPlaylist,
            _vm.LoopShow, _vm.HoldAfterItem, total, _vm.PlaylistSavedPath);
    }

    /// <summary>
    /// The index is the row's position at snapshot time; the pattern name is filled only for
    /// pattern items, and the reading flag is true only when PreflightNote is exactly "Reading…".
    /// </summary>
    static AppPlaylistItem ItemOf(PlaylistItem it, int index) => new(
        index, it.KindLabel, it.IsDcp, it.Title, it.SourcePath, it.CplIndex,
        it.DurationMs, it.IsPattern ? it.Pattern.ToString() : null,
        it.UseProxy, it.CanUseProxy, it.ProxyStatus.ToString(), it.Encrypted,
        it.PreflightOk, it.PreflightNote, string.Equals(it.PreflightNote, "Reading…", StringComparison.Ordinal),
        it.IsOnAir);

    public AppShowState Show() => OnUi(_show);

    /// Refuse unless authority still holds (the recheck the caller passed) AND the
    /// show lock allows the given action.
    void Guard(Func<AgentRefusal?> recheck, DeckAction action = DeckAction.PlaylistControl)
    {
        // The authority recheck runs first, so a lost authority is reported ahead of a show-lock
        // refusal; a lock message is wrapped with the code "show_lock".
        var refusal = recheck();
        if (refusal is not null) throw refusal;
        var lockMessage = ShowDeckPolicy.Refusal(action, _deck());
        if (lockMessage is not null) throw new AgentRefusal("show_lock", lockMessage);
    }

    PlaylistItem Row(int index)
    {
        // Valid indices are 0 to Count-1; anything else throws the shared index refusal.
        if (index < 0 || index >= _vm.Playlist.Count)
        {
            throw PlaylistRefusals.Index(index, _vm.Playlist.Count);
        }
        return _vm.Playlist[index];
    }

    T AsAgent<T>(Func<T> edit)
    {
        // The finally clears the flag even when edit throws, so a failed edit never leaves
        // AgentEditing set.
        _vm.AgentEditing = true;
        try { return edit(); }
        finally { _vm.AgentEditing = false; }
    }

    static Kind? PatternOf(string? name)
    {
        // Null means no pattern was asked for; matching is case-sensitive, so a wrongly cased name
        // is refused with the list of accepted names.
        if (name is null) return null;
        if (Enum.TryParse<Kind>(name, ignoreCase: false, out var kind)) return kind;
        throw new AgentRefusal(
            "pattern",
            $"pattern must be one of {string.Join(", ", AgentService.PatternNames)}.");
    }

    /// <summary>The composition id at cplIndex — read off the UI thread (parse + one XML read).</summary>
    static async Task<string> CompositionId(string root, int cplIndex, CancellationToken ct)
    {
        // The parse and the CPL read run on the thread pool; the range refusals thrown inside
        // surface when read is awaited at the end.
        var read = Task.Run(() =>
        {
            var cpls = DcpXmlParser.ParseAssetMap(Path.GetFullPath(root)).CplPaths;
            if (cpls.Count == 0) throw new AgentRefusal("no_composition", "No composition (CPL) found in this package's asset map.");
            if (cplIndex < 0 || cplIndex >= cpls.Count)
            {
                throw new AgentRefusal("cpl_index", $"cplIndex {cplIndex} is out of range; this package has {cpls.Count} composition(s).");
            }
            return CompositionPicker.ReadCplId(cpls[cplIndex]);
        }, ct);
        // If ct is cancelled, the delay completes as cancelled and the cancellation is rethrown;
        // if 30 seconds pass first, the caller gets open_timeout and no change has been made.
        if (await Task.WhenAny(read, Task.Delay(TimeSpan.FromSeconds(30), ct)) != read)
        {
            ct.ThrowIfCancellationRequested();
            throw new AgentRefusal("open_timeout", "The package did not answer within 30 seconds (an unresponsive volume?); nothing was changed.");
        }
        return await read;
    }

    /// <summary>The row as it stands once the package read finished or the wait ran out.</summary>
    async Task<AppPlaylistItem> FollowAsync(PlaylistItem row, Task read, TimeSpan wait, CancellationToken ct)
    {
        // Starts as the row passed in; Tracked moves it only when the view model reports that
        // exact instance replaced, so a chain of replacements is followed.
        var current = row;
        // ReadPackageInto replaces the row when an add finishes (pending -> real).
        void Tracked(PlaylistItem old, PlaylistItem now)
        {
            if (ReferenceEquals(old, current)) current = now;
        }
        _vm.ItemReplaced += Tracked;
        try
        {
            // Ends when either the read or the wait finishes, cancellation included; the read's
            // own outcome is not inspected here.
            await Task.WhenAny(read, Task.Delay(wait, ct));
        }
        catch (OperationCanceledException) { }
        finally { _vm.ItemReplaced -= Tracked; }
        // A row that left the playlist meanwhile yields index -1 in the returned item.
        var index = _vm.Playlist.IndexOf(current);
        return ItemOf(current, index);
    }

    /// <summary>
    /// Runs AddOnUiAsync on the UI thread; its awaits resume there too, so the second Guard and the
    /// mutation happen on the UI thread.
    /// </summary>
    public Task<AppPlaylistItem> AddAsync(
        PlaylistAddRequest r, TimeSpan wait, Func<AgentRefusal?> recheck, CancellationToken ct)
        => Dispatcher.UIThread.InvokeAsync(() => AddOnUiAsync(r, wait, recheck, ct));

    async Task<AppPlaylistItem> AddOnUiAsync(
        PlaylistAddRequest r, TimeSpan wait, Func<AgentRefusal?> recheck, CancellationToken ct)
    {
        Guard(recheck);
        // At may equal Count to append; with 3 items, at 3 appends and at 4 is refused.
        if (r.At is { } at && at > _vm.Playlist.Count)
        {
            throw new AgentRefusal("index", $"at {at} is past the end; the playlist has {_vm.Playlist.Count} item(s) (use {_vm.Playlist.Count}, or omit at, to append).");
        }

        if (r.Kind == PlaylistAddKind.Dcp)
        {
            if (r.Path is not { } root) throw new AgentRefusal("path", "A dcp item needs the package's full path.");
            var cpl = await CompositionId(root, r.CplIndex, ct);
            // The await above read the package; re-assert the authority and the show
            // lock, then mutate synchronously on the UI thread.
            Guard(recheck);
            // The playlist may shrink during the read: at 3 was valid with 3 rows, but after a
            // removal it exceeds 2 and is refused as "changed".
            if (r.At is { } late && late > _vm.Playlist.Count)
            {
                throw new AgentRefusal("changed", "The playlist changed while the package was read; nothing was added. Call playlist_get and try again.");
            }
            // Returns the pending row together with the task that reads the package into it;
            // FollowAsync waits on that task.
            var (item, read) = _vm.AddDcpFolderToPlaylist(root, r.At, cpl, r.CplIndex);
            _note($"[agent] added {Path.GetFileName(root)} to the playlist");
            return await FollowAsync(item, read, wait, ct);
        }

        // The pattern name is parsed for both timed kinds, and every kind other than Pattern
        // becomes Black.
        var pattern = PatternOf(r.Pattern);
        var kind = r.Kind == PlaylistAddKind.Pattern ? PlaylistItemKind.Pattern : PlaylistItemKind.Black;
        var added = AsAgent(() => _vm.AddTimedToPlaylist(kind, r.Seconds, pattern, r.At));
        // Logged seconds are rounded from milliseconds, for example 9600 ms logs 10 s.
        _note($"[agent] added {added.Title} ({(int)Math.Round(added.DurationMs / 1000.0)} s) to the playlist");
        return ItemOf(added, _vm.Playlist.IndexOf(added));
    }

    public Task<AppPlaylistItem> UpdateAsync(
        PlaylistUpdateRequest r, TimeSpan wait, Func<AgentRefusal?> recheck, CancellationToken ct)
        => Dispatcher.UIThread.InvokeAsync(() => UpdateOnUiAsync(r, wait, recheck, ct));

    async Task<AppPlaylistItem> UpdateOnUiAsync(
        PlaylistUpdateRequest r, TimeSpan wait, Func<AgentRefusal?> recheck, CancellationToken ct)
    {
        // The argument checks run in order (timed-only, pattern-only, DCP-only), and the first
        // mismatch refuses before anything changes.
        Guard(recheck);
        var row = Row(r.Index);
        if ((r.Seconds is not null || r.Pattern is not null) && !row.IsTimed)
        {
            throw new AgentRefusal("args", $"seconds and pattern are for black and pattern items; item {r.Index} is a {row.KindLabel} item.");
        }
        if (r.Pattern is not null && !row.IsPattern)
        {
            throw new AgentRefusal("args", $"pattern is for pattern items; item {r.Index} is black.");
        }
        if ((r.UseProxy is not null || r.CplIndex is not null) && !row.IsDcp)
        {
            throw new AgentRefusal("args", $"useProxy and cplIndex are for DCP items; item {r.Index} is a {row.KindLabel} item.");
        }
        var pattern = PatternOf(r.Pattern);
        // Only a cplIndex different from the row's current one triggers a package read; an equal
        // one falls through to the simple edits.
        if (r.CplIndex is { } want && want != row.CplIndex)
        {
            var cpl = await CompositionId(row.SourcePath ?? "", want, ct);
            Guard(recheck);
            // The await reads another package and the rows are editable, so re-find this
            // one rather than mutating whatever then sits at the old index.
            var index = _vm.Playlist.IndexOf(row);
            if (index < 0)
            {
                throw new AgentRefusal("changed", "That item was removed or re-read while its package was read; nothing was changed. Call playlist_get and try again.");
            }
            // A useProxy in the same request is set before the composition swap, and the result
            // follows the replacement row.
            if (r.UseProxy is { } useWith) row.UseProxy = useWith;
            var (replacement, read) = _vm.ReplaceDcpComposition(row, cpl, want);
            _note($"[agent] item {index + 1} now plays composition {want + 1}");
            return await FollowAsync(replacement, read, wait, ct);
        }
        // AsAgent needs a result, so the edit returns 0; each of the three settings applies only
        // when given.
        AsAgent(() =>
        {
            if (r.Seconds is { } s) row.DurationSeconds = s;
            if (pattern is { } p) row.Pattern = p;
            if (r.UseProxy is { } u) row.UseProxy = u;
            return 0;
        });
        // The row is looked up again after the edit, and the log shows it 1-based.
        var idx = _vm.Playlist.IndexOf(row);
        _note($"[agent] changed playlist item {idx + 1} ({row.Title})");
        return ItemOf(row, idx);
    }

    public AppPlaylistState Move(int from, int to, Func<AgentRefusal?> recheck) => OnUi(() =>
    {
        Guard(recheck);
        var row = Row(from);
        // The target must be an existing index, 0 to Count-1, not the append gap.
        if (to < 0 || to >= _vm.Playlist.Count) throw PlaylistRefusals.Index(to, _vm.Playlist.Count);
        if (to != from)
        {
            // MovePlaylistItemTo takes a drop insertion gap, not an item index: gap g
            // inserts just before item g, so a move down targets the gap after the
            // target item. Verified by re-reading the playlist, so a disagreement
            // shows as not_moved, never a wrong move.
            _vm.MovePlaylistItemTo(row, to > from ? to + 1 : to);
            if (_vm.Playlist.IndexOf(row) != to)
            {
                throw new AgentRefusal("not_moved", "SelreRa DCP did not move the item.", _vm.Status);
            }
            _note($"[agent] moved playlist item {from + 1} to {to + 1}");
        }
        // A move to the same index changes nothing, writes no note and still returns the state.
        return State();
    });

    public AppPlaylistState Remove(int index, Func<AgentRefusal?> recheck) => OnUi(() =>
    {
        Guard(recheck);
        var row = Row(index);
        // When the command refuses, the message comes from the policy run against a fixed
        // DeckState(true, false, false), with a generic text if that gives null.
        if (!_vm.RemovePlaylistItemCommand.CanExecute(row))
        {
            throw new AgentRefusal("show_lock",
                ShowDeckPolicy.Refusal(DeckAction.PlaylistControl, new DeckState(true, false, false))
                ?? "The playlist cannot be changed now.");
        }
        _vm.RemovePlaylistItemCommand.Execute(row);
        _note($"[agent] removed playlist item {index + 1} ({row.Title})");
        return State();
    });

    public AppPlaylistState SetOptions(bool? loopShow, bool? holdEachItem, Func<AgentRefusal?> recheck) => OnUi(() =>
    {
        Guard(recheck);
        // A null option is left as it is; the note reports both resulting values.
        if (loopShow is { } loop) _vm.LoopShow = loop;
        if (holdEachItem is { } hold) _vm.HoldAfterItem = hold;
        _note($"[agent] show options: loop {(_vm.LoopShow ? "on" : "off")}, hold each item {(_vm.HoldAfterItem ? "on" : "off")}");
        return State();
    });

    /// <summary>
    /// JSON, version and count are read in one UI-thread call, so all three describe the same
    /// playlist.
    /// </summary>
    public (string Json, long Version, int ItemCount) Serialize() => OnUi(() =>
        (_vm.SerializePlaylist(), _vm.PlaylistVersion, _vm.Playlist.Count));

    /// <summary>
    /// Records the path and the version the caller passes in, which Serialize supplied.
    /// </summary>
    public void MarkSaved(string path, long version) => OnUi(() =>
    {
        _vm.MarkPlaylistSaved(path, version);
        _note($"[agent] saved the playlist to {path}");
        return 0;
    });

    public AppPlaylistState Load(string path, Func<AgentRefusal?> recheck) => OnUi(() =>
    {
        // Guarded as ShowEdit rather than PlaylistControl, and refused while unsaved changes
        // exist, before the file is touched.
        Guard(recheck, DeckAction.ShowEdit);
        if (_vm.HasUnsavedPlaylist)
        {
            throw new AgentRefusal("unsaved_playlist",
                "The playlist in SelreRa DCP has changes the person has not saved; loading another would throw them away. Ask the person to save it (or save it with playlist_save), then try again.");
        }
        // A false result becomes load_failed, with the view model's status attached.
        if (!_vm.LoadPlaylistFromFile(path))
        {
            throw new AgentRefusal("load_failed", "SelreRa DCP did not load that playlist.", _vm.Status);
        }
        _note($"[agent] loaded the playlist {Path.GetFileName(path)}");
        return State();
    });

    /// <summary>How long the pre-show check may run before the agent is refused.</summary>
    public static readonly TimeSpan PreflightLimit = TimeSpan.FromSeconds(60);

    public Task<AppPreflight> PreflightAsync(bool useProxies, CancellationToken ct)
        => Dispatcher.UIThread.InvokeAsync(async () =>
        {
            // Cancellation takes priority over the 60-second timeout; the version and item count
            // in the result come from the check itself, not from a fresh read.
            var run = _preflight(useProxies);
            if (await Task.WhenAny(run, Task.Delay(PreflightLimit, ct)) != run)
            {
                ct.ThrowIfCancellationRequested();
                throw new AgentRefusal("timeout", "The pre-show check did not finish within a minute (an unresponsive volume?).");
            }
            var (problems, version, items) = await run;
            return new AppPreflight(version, useProxies, problems, items);
        });
}
