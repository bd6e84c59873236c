namespace WpfLockscreen.Services;

/// <summary>
/// Result of one report attempt, as a value rather than an exception.
/// </summary>
public enum ReportOutcome
{
    /// <summary>The server accepted the current schema revision.</summary>
    Accepted,

    /// <summary>A newer report already went out while this one was in
    /// flight; retrying this one would only consume the server's report
    /// allowance for no gain.</summary>
    Superseded,

    /// <summary>Publication was superseded, but the server still reports
    /// this simulator as operating the named session. The caller should
    /// redeliver UserLeftScreen through the current connection rather than
    /// retrying this stale report.</summary>
    SessionNotOwner,

    /// <summary>Retryable. The underlying exception is logged at the
    /// throw site.</summary>
    Failed,
}
