namespace SelreRa.Core.QC;

/// <summary>
/// PSE flash analysis. <see cref="Ingest"/> is called in ascending time order; each sample updates the per-cell
/// references and the windowed change counts, and reports whether the flash cap is exceeded together with the
/// near-miss cautions.
/// </summary>
/// <remarks>
/// A "change" is a cell luminance jump judged harmful by <see cref="Bt1702Luminance"/>, or a change of the cell's
/// red state, counted per cell against the cell's own last counted state.
/// </remarks>
/// <threadsafety>Single-threaded only. One instance, one stream, one consumer. Not safe for shared use across sampling tasks.</threadsafety>
public sealed class PseFlashDetector
{
    private readonly int _cellCount;
    private readonly long _windowMs;
    private readonly int _changeCap;
    private readonly double _areaThreshold;
    private readonly long _cautionExtendedMs;
    private readonly int _cautionChangeFloor;

    /// <summary>
    /// Area bar of the near-miss screen channel: the harmful area threshold scaled down by the caution area
    /// factor, never above the harmful threshold itself.
    /// </summary>
    private readonly double _nearAreaThreshold;

    /// <summary>
    /// Factor applied to the harmful jump rule for the near-miss contrast channel. Clamped to [0.1, 1], so the
    /// near-miss contrast bar is never above the harmful bar.
    /// </summary>
    private readonly double _cautionContrastFactor;

    // Short reference history, one entry per global cell, seeded with the first sample.
    private readonly double[] _cellRefNits;
    private readonly bool[] _cellRefRed;

    // A separate per-cell reference set for the near-miss contrast channel, independent of _cellRefNits.
    private readonly double[] _cellRefNitsNC;
    private readonly bool[] _cellRefRedNC;

    private bool _hasRef;
    private int _lastScreenDir;
    private int _lastNearDir;
    private int _lastNCDir;

    // (time, involved a red change) for each counted screen change, oldest first.
    private readonly Queue<(long Time, bool Red)> _changes = new();

    // Continuous run (screen channel): -1 = not currently running.
    private long _runStartMs = -1;

    // Time of the most recent screen change; a gap longer than the window ends the run. -1 = no prior screen change.
    private long _lastChangeMs = -1;

    // Near-miss screen channel: one entry per direction flip while above the near-miss area.
    private readonly Queue<long> _nearChanges = new();

    // Near-miss contrast channel: one entry per direction flip while its changed area is above the harmful area threshold.
    private readonly Queue<long> _ncChanges = new();

    /// <param name="cellCount">Cells in the global grid. Clamped to at least 1.</param>
    /// <param name="windowMs">Sliding flash window — changes further apart than this in time never count together. Clamped to at least 1.</param>
    /// <param name="flashesPerSecondCap">Flash-rate cap as the spec states it (3/s); changes allowed in the window = 2 * this.</param>
    public PseFlashDetector(int cellCount, long windowMs, int flashesPerSecondCap, double areaThreshold, long cautionExtendedMs = 5000, int cautionFlashFloor = 2, double cautionAreaFactor = 0.8, double cautionContrastFactor = 0.8)
    {
        _cellCount = Math.Max(1, cellCount);
        _windowMs = Math.Max(1, windowMs);
        // The cap counts changes, not flashes: a flash is a pair of opposite changes, so a cap of
        // 3 per second allows 6 changes in the window.
        _changeCap = Math.Max(1, 2 * Math.Max(1, flashesPerSecondCap));
        _areaThreshold = areaThreshold;
        _cellRefNits = new double[_cellCount];
        _cellRefRed = new bool[_cellCount];
        _cellRefNitsNC = new double[_cellCount];
        _cellRefRedNC = new bool[_cellCount];
        _cautionExtendedMs = Math.Max(1, cautionExtendedMs);
        // At least two changes, so the rate caution never fires on a single change; a floor of 2
        // flashes gives 4 changes.
        _cautionChangeFloor = Math.Max(2, 2 * Math.Max(1, cautionFlashFloor));
        // The factor is downward-only; Math.Min keeps a factor >1 from raising the bar above the harmful threshold.
        _nearAreaThreshold = Math.Max(0, Math.Min(areaThreshold, cautionAreaFactor * areaThreshold));
        // Kept inside [0.1, 1] so the near-miss contrast bar never exceeds the harmful bar.
        _cautionContrastFactor = Math.Max(0.1, Math.Min(1d, cautionContrastFactor));
    }

    /// <summary>
    /// Feeds one sample. <paramref name="cellNits"/> and <paramref name="cellRed"/> must both have at least
    /// as many entries as the grid has cells; <paramref name="posMs"/> must ascend from call to call.
    /// </summary>
    public FlashResult Ingest(double[] cellNits, bool[] cellRed, long posMs)
    {
        if (cellNits is null || cellRed is null)
            return new FlashResult(false, 0, 0, 0, false, false, false, false, false, false);

        // The first sample only seeds both reference sets and reports nothing, since there is no
        // earlier state to compare against.
        if (!_hasRef)
        {
            // Reads the first _cellCount entries of both arrays, so a shorter array throws here
            // and in the main loop.
            for (int i = 0; i < _cellCount; i++)
            {
                _cellRefNits[i] = cellNits[i];
                _cellRefRed[i] = cellRed[i];
                _cellRefNitsNC[i] = cellNits[i];
                _cellRefRedNC[i] = cellRed[i];
            }

            _hasRef = true;
            return new FlashResult(false, 0, 0, 0, false, false, false, false, false, false);
        }

        // --- Screen channel: count transitions and the net direction in one pass. ---
        int changed = 0;
        // Each changed cell adds +1 or -1 (or 0 for a jump with no luminance delta and no red
        // change), so the sign of the sum is the frame's net direction.
        int dirSum = 0;
        int up = 0;
        int down = 0;
        bool red = false;

        // Near-miss contrast channel: relaxed jump rule against its own reference _cellRefNitsNC.
        int ncChanged = 0;
        double ncDirSum = 0;

        for (int i = 0; i < _cellCount; i++)
        {
            double nits = cellNits[i];

            // Screen transition: a harmful luminance jump or a red-state change.
            bool harmful = Bt1702Luminance.IsHarmfulTransition(nits, _cellRefNits[i]);
            // Red state is compared against the cell's last counted state, not the previous
            // sample, so a slow drift still registers once it clears the rule.
            bool redChanged = cellRed[i] != _cellRefRed[i];
            if (harmful || redChanged)
            {
                changed++;
                double delta = nits - _cellRefNits[i];
                int dir = delta > 0 ? 1 : (delta < 0 ? -1 : 0);
                // A pure red change with equal luminance still needs a direction: turning red
                // counts as up, leaving red as down.
                if (dir == 0 && redChanged) { dir = cellRed[i] ? 1 : -1; }
                dirSum += dir;
                if (dir > 0) up++;
                else if (dir < 0) down++;

                if (redChanged) red = true;

                // The reference moves only when a change is counted, so sub-threshold creep
                // accumulates against the old value until it becomes a harmful jump.
                _cellRefNits[i] = nits;
                _cellRefRed[i] = cellRed[i];
            }

            // Near-miss contrast: a jump that clears the relaxed bar, or a red-state change, against this channel's own reference.
            bool relaxedHarmful = Bt1702Luminance.IsHarmfulTransitionRelaxed(nits, _cellRefNitsNC[i], _cautionContrastFactor);
            bool redChangedNC = cellRed[i] != _cellRefRedNC[i];
            if (relaxedHarmful || redChangedNC)
            {
                ncChanged++;
                double delta = nits - _cellRefNitsNC[i];
                int dir = delta > 0 ? 1 : (delta < 0 ? -1 : 0);
                if (dir == 0 && redChangedNC) { dir = cellRed[i] ? 1 : -1; }
                ncDirSum += dir;

                // This channel keeps its own reference because its bar is lower; sharing the
                // screen reference would move it on changes the harmful rule never counted.
                _cellRefNitsNC[i] = nits;
                _cellRefRedNC[i] = cellRed[i];
            }
        }

        // Example: 30 of 100 cells changed gives 0.3, which registers only if it is strictly above
        // the area threshold.
        double fraction = (double)changed / _cellCount;
        int allOrNothingDir = 0;
        // Above the area threshold, the direction comes from the frame's overall net change sign.
        if (fraction > _areaThreshold)
        {
            allOrNothingDir = dirSum > 0 ? 1 : (dirSum < 0 ? -1 : 0);
        }

        // Both directions above the area threshold in the same sample.
        bool repeat = (double)up / _cellCount > _areaThreshold && (double)down / _cellCount > _areaThreshold;

        bool registered = false;

        // --- Window prune. ---
        long cutoff = posMs - _windowMs;
        // Entries exactly at the cutoff are kept, so the window is inclusive at both ends:
        // windowMs of 1000 at 5000 keeps a change at 4000.
        while (_changes.Count > 0 && _changes.Peek().Time < cutoff)
        {
            _changes.Dequeue();
        }

        while (_nearChanges.Count > 0 && _nearChanges.Peek() < cutoff)
        {
            _nearChanges.Dequeue();
        }

        while (_ncChanges.Count > 0 && _ncChanges.Peek() < cutoff)
        {
            _ncChanges.Dequeue();
        }

        // A sample changing both ways over the area threshold is a change event and resets the direction memory.
        if (repeat)
        {
            _changes.Enqueue((posMs, red));
            registered = true;
            // Clearing the direction lets the next change in either direction count as a flip.
            _lastScreenDir = 0;
            if (_runStartMs < 0)
            {
                _runStartMs = posMs;
            }

            _lastChangeMs = posMs;
        }
        // Otherwise a change counts only when its direction flipped from the last counted one.
        else if (allOrNothingDir != 0 && allOrNothingDir != _lastScreenDir)
        {
            // A repeated change in the same direction is not counted, so only alternations build
            // up the count.
            _changes.Enqueue((posMs, red));
            registered = true;
            _lastScreenDir = allOrNothingDir;
            if (_runStartMs < 0)
            {
                _runStartMs = posMs;
            }

            _lastChangeMs = posMs;
        }

        // Gap reset: no change for longer than the window ends the current run.
        if (_runStartMs >= 0 && _lastChangeMs >= 0 && posMs - _lastChangeMs > _windowMs)
        {
            _runStartMs = -1;
        }

        // --- Near-miss channel: one entry per direction flip above the near-miss screen area (strict >). ---
        int nearDir = 0;
        if (fraction > _nearAreaThreshold)
        {
            nearDir = dirSum > 0 ? 1 : (dirSum < 0 ? -1 : 0);
        }

        // The near-miss direction memory is separate from _lastScreenDir, so a repeat sample does
        // not reset it.
        if (nearDir != 0 && nearDir != _lastNearDir)
        {
            _nearChanges.Enqueue(posMs);
            _lastNearDir = nearDir;
        }

        // --- Near-miss contrast channel: one entry per direction flip above the harmful area threshold (strict >). ---
        double ncFraction = (double)ncChanged / _cellCount;
        int ncDir = 0;
        // A zero net sum yields no direction here, unlike the screen channel, which has the repeat
        // path for that case.
        if (ncFraction > _areaThreshold && ncDirSum != 0)
        {
            ncDir = ncDirSum > 0 ? 1 : -1;
        }

        if (ncDir != 0 && ncDir != _lastNCDir)
        {
            _ncChanges.Enqueue(posMs);
            _lastNCDir = ncDir;
        }

        // --- Rule evaluation over the window as it now stands. ---
        bool redInvolved = false;
        foreach (var c in _changes)
        {
            if (c.Red)
            {
                redInvolved = true;
                break;
            }
        }

        int changeCount = _changes.Count;
        // Strictly above the cap: with a cap of 6, six changes in the window pass and the seventh
        // is a breach.
        bool breach = changeCount > _changeCap;

        // Cautions are suppressed once the harmful judgment applies.
        bool cautionExtended = !breach && _runStartMs >= 0 && posMs - _runStartMs > _cautionExtendedMs;
        bool cautionRate = !breach && changeCount >= _cautionChangeFloor;
        // The near-miss channels are compared to the harmful cap, not the caution floor: they flag
        // rates that would breach under the looser area or contrast bar.
        bool cautionNearArea = !breach && _nearChanges.Count > _changeCap;
        bool cautionNearContrast = !breach && _ncChanges.Count > _changeCap;

        return new FlashResult(
            breach,
            changeCount,
            changeCount / 2,
            fraction,
            redInvolved,
            cautionExtended,
            cautionRate,
            cautionNearArea,
            cautionNearContrast,
            registered);
    }

    /// <summary>
    /// Replays the change frames on a contiguous frame grid and returns the frame indices at which an extended
    /// run is flagged: a run of changes (no gap longer than <paramref name="windowMs"/>) that lasts longer than
    /// <paramref name="cautionExtendedMs"/> while the changes in the window stay within <paramref name="changeCap"/>.
    /// At most one frame is returned per <paramref name="windowMs"/>.
    /// </summary>
    public static IReadOnlyList<int> RecomputeExtendedFlashFrames(
        IReadOnlyList<int> changeFrames,
        int totalFrames,
        long globalStartMs,
        double intervalMs,
        long windowMs,
        long cautionExtendedMs,
        int changeCap)
    {
        var rows = new List<int>();
        if (totalFrames <= 0 || intervalMs <= 0)
        {
            return rows;
        }

        // Duplicate frame numbers collapse, and frames outside 0..totalFrames-1 are never visited.
        var changeSet = new HashSet<int>(changeFrames);
        long runStartMs = -1;
        long lastChangeMs = -1;
        long lastRowMs = -1;
        var winTimes = new Queue<long>();

        for (int frame = 0; frame < totalFrames; frame++)
        {
            // Frame time is truncated from a fractional interval; at 40 ms, frame 3 is
            // globalStartMs + 120.
            long frameMs = globalStartMs + (long)(frame * intervalMs);
            long cutoff = frameMs - windowMs;
            while (winTimes.Count > 0 && winTimes.Peek() < cutoff)
            {
                winTimes.Dequeue();
            }

            if (changeSet.Contains(frame))
            {
                // Enqueued after the prune, so a change always counts in its own frame's window.
                winTimes.Enqueue(frameMs);
                if (runStartMs < 0)
                {
                    runStartMs = frameMs;
                }

                lastChangeMs = frameMs;
            }

            if (runStartMs >= 0 && lastChangeMs >= 0 && frameMs - lastChangeMs > windowMs)
            {
                runStartMs = -1;
            }

            // Only while the window stays within the cap; a run that breaches is not reported as
            // extended.
            bool extended = winTimes.Count <= changeCap && runStartMs >= 0 && frameMs - runStartMs > cautionExtendedMs;
            // Rate-limits output: after a flagged frame, the next one needs more than windowMs to
            // pass.
            if (extended && (lastRowMs < 0 || frameMs - lastRowMs > windowMs))
            {
                rows.Add(frame);
                lastRowMs = frameMs;
            }
        }

        return rows;
    }

    /// <summary>Result of one <see cref="Ingest"/> call.</summary>
    /// <param name="Breach">True when the screen-channel changes inside the window exceed the cap.</param>
    /// <param name="ChangeCount">Screen-channel changes currently inside the window.</param>
    /// <param name="Flashes">Whole flashes = <paramref name="ChangeCount"/> / 2.</param>
    /// <param name="ChangedArea">Fraction of cells that changed on this sample (0–1).</param>
    /// <param name="RedInvolved">Red was involved in a counted change within the current window.</param>
    /// <param name="CautionExtended">A run has lasted longer than the extended-caution span without a breach.</param>
    /// <param name="CautionRate">Changes in the window at or above the caution floor, without a breach.</param>
    /// <param name="CautionNearArea">Near-miss area channel exceeded the cap, without a breach.</param>
    /// <param name="CautionNearContrast">Near-miss contrast channel exceeded the cap, without a breach.</param>
    /// <param name="ChangeRegistered">This sample itself was counted as a screen change.</param>
    public readonly record struct FlashResult(
        bool Breach,
        int ChangeCount,
        int Flashes,
        double ChangedArea,
        bool RedInvolved,
        bool CautionExtended,
        bool CautionRate,
        bool CautionNearArea,
        bool CautionNearContrast,
        bool ChangeRegistered);
}
