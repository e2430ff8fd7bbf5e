namespace SelreRa.Core.Common
{
    /// <summary>
    /// Visibility hysteresis for a live state that flips faster than it can be
    /// shown. The indicator appears only once the want has lasted a delay, and
    /// stays up for a minimum time after the want goes away.
    ///
    /// Generic over what decides to show: apply it to the wanting decision,
    /// not to a particular value the data happens to be computed from.
    /// </summary>
    public sealed class DelayedVisibility
    {
        private readonly int _delayMs;
        private readonly int _minVisibleMs;

        private bool _wanted;
        private bool _visible;
        /// <summary>
        /// Meaningful only while _wanted is true; set on the false-to-true edge.
        /// </summary>
        private long _wantedSince;
        /// <summary>
        /// Meaningful only while _visible is true.
        /// </summary>
        private long _shownAt;

        public DelayedVisibility(int delayMs, int minVisibleMs)
        {
            _delayMs = delayMs;
            _minVisibleMs = minVisibleMs;
        }

        /// <summary>Whether the indicator is shown right now.</summary>
        public bool Visible => _visible;

        /// <summary>Whether it has been asked to show. Can be true while
        /// Visible is false: the wait has not been long enough yet.</summary>
        public bool Wanted => _wanted;

        /// <summary>Record the latest want and the moment it arrived, then advance
        /// to <paramref name="nowMs"/> with <see cref="Update"/>.</summary>
        public bool Request(bool wanted, long nowMs)
        {
            // Only a rising edge restarts the delay; repeated true requests keep the original
            // start time.
            if (wanted && !_wanted) _wantedSince = nowMs;
            _wanted = wanted;
            return Update(nowMs);
        }

        /// <summary>Advance to <paramref name="nowMs"/>. The result shows once
        /// the want has lasted the delay, and hides once the want is gone and
        /// the minimum visible time has passed since it was shown.</summary>
        public bool Update(long nowMs)
        {
            if (!_visible)
            {
                // With a 300 ms delay and want from t=1000, it shows at the first update with now
                // >= 1300.
                if (_wanted && nowMs - _wantedSince >= _delayMs)
                {
                    _visible = true;
                    _shownAt = nowMs;
                }
            }
            else if (!_wanted && nowMs - _shownAt >= _minVisibleMs)
            {
                _visible = false;
            }
            return _visible;
        }

        /// <summary>The clock value at which the next transition comes due, so a
        /// loop can re-check then rather than spinning across an interval in which
        /// nothing can change. Null when the sequence is already settled and only
        /// a change of input moves it again.</summary>
        public long? NextCheckAt
        {
            get
            {
                // Visible and wanted never changes without new input; visible and unwanted hides
                // at shownAt+min.
                if (_visible)
                    return _wanted ? null : _shownAt + _minVisibleMs;
                // A due time already in the past means the caller should call Update now.
                return _wanted ? _wantedSince + _delayMs : null;
            }
        }

        /// <summary>Hide at once and forget the want.</summary>
        public void Reset()
        {
            // The timestamps are left stale; a later rising edge overwrites _wantedSince.
            _wanted = false;
            _visible = false;
        }
    }
}
