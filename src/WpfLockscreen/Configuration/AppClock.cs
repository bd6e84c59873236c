namespace WpfLockscreen.Configuration;

public static class AppClock
{
    /// <summary>
    /// Signed offset between this PC's clock and the server's clock.
    /// Positive means this PC is behind the server; negative, ahead.
    /// </summary>
    private static long _offsetTicks;

    /// <summary>
    /// When the offset was last measured, in UTC. Exposed for diagnostics so
    /// an operator can tell how stale the correction is.
    /// </summary>
    private static System.DateTime _lastSyncUtc;

    /// <summary>
    /// The measured clock offset. Zero until the server has been queried.
    /// </summary>
    /// <remarks>
    /// Interlocked.Read gives an atomic 64-bit load on a 32-bit process,
    /// where a plain long read is not guaranteed tear-free.
    /// </remarks>
    public static System.TimeSpan Offset =>
        System.TimeSpan.FromTicks(System.Threading.Interlocked.Read(ref
            _offsetTicks));

    /// <summary>
    /// When Offset was last measured, in UTC. Exposed for diagnostics.
    /// </summary>
    public static System.DateTime LastSyncUtc
    {
        get
        {
            return _lastSyncUtc;
        }
    }

    /// <summary>
    /// True once at least one sync has succeeded. Until then the offset is
    /// zero and local clock comparisons are best-effort.
    /// </summary>
    public static bool HasSynced
    {
        get
        {
            return _lastSyncUtc != default;
        }
    }

    /// <summary>
    /// The corrected "now": the local clock shifted onto the server's
    /// timeline. This is what booking and schedule comparisons should use.
    /// </summary>
    public static System.DateTime UtcNow =>
        System.DateTime.UtcNow + Offset;

    /// <summary>
    /// Records the difference between the server's current UTC time and the
    /// local clock. Call this on connect and periodically afterwards so the
    /// offset tracks any drift.
    /// </summary>
    /// <remarks>
    /// Network latency is ignored.
    /// </remarks>
    public static System.TimeSpan SyncFromServer(
        System.DateTimeOffset serverNow)
    {
        var localNow = System.DateTimeOffset.UtcNow;
        var difference = serverNow - localNow;
        System.Threading.Interlocked.Exchange(ref _offsetTicks, difference.Ticks);
        _lastSyncUtc = localNow.UtcDateTime;
        return difference;
    }
}
