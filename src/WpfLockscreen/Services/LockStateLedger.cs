namespace WpfLockscreen.Services
{
    /// <summary>A single change of the recorded lock state.</summary>
    public sealed record LockTransition(bool IsLocked, string Reason, DateTime AtUtc);

    /// <summary>
    /// The single owner of "is the machine locked right now".
    /// Every write goes through <see cref="Set"/>, which raises ONE outward edge: `Changed`.
    /// </summary>
    public sealed class LockStateLedger
    {
        private readonly object _gate = new();
        private bool _isLocked;

        /// <summary>Last state written. Written only by <see cref="Set"/>.</summary>
        public bool IsLocked { get { lock (_gate) return _isLocked; } }

        /// <summary>
        /// Raised ONLY on an actual edge: the written state differs from the
        /// last one written. No-op re-declares are swallowed here.
        /// </summary>
        public event EventHandler<LockTransition>? Changed;

        /// <summary>
        /// Run <paramref name="operation"/> and record the resulting state,
        /// whether or not it succeeds. If the operation throws, the actual state is
        /// probed and recorded, and the exception is returned; otherwise null.
        /// </summary>
        public Exception? Apply(bool target, Action operation, Func<bool> probeActual, string reason)
        {
            try
            {
                operation();
            }
            catch (Exception ex)
            {
                bool actual;
                try { actual = probeActual(); }
                catch { actual = IsLocked; } // probe blew up too — record the believed state, not a guess of opposite
                Set(actual, $"{reason} (reconciled after {ex.GetType().Name})");
                return ex;
            }

            Set(target, reason);
            return null;
        }

        public void Set(bool locked, string reason)
        {
            lock (_gate)
            {
                if (_isLocked == locked) return;
                _isLocked = locked;

                // Raised inside the lock, so listeners see the edges in the order they were recorded
                Changed?.Invoke(this, new LockTransition(locked, string.IsNullOrWhiteSpace(reason) ? "unspecified" : reason, DateTime.UtcNow));
            }
        }
    }
}
