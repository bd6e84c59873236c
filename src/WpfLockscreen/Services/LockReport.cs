namespace WpfLockscreen.Services
{
    /// <summary>
    /// One report of an agent's lock state within a session, ordered by
    /// (SessionId, Sequence).
    /// </summary>
    public sealed record LockReport(
        string SessionId,
        DateTime SessionStartedUtc,
        long Sequence,
        bool IsLocked,
        bool IsInUse,
        string Reason,
        DateTime CapturedAtUtc);

    /// <summary>What an outbound report resolved to, and over which transport.</summary>
    public readonly record struct ReportResult(ReportOutcome Outcome, string Transport, string? Detail = null)
    {
        public static ReportResult Fail(string transport, string detail)
            => new(ReportOutcome.Failed, transport, detail);
    }
}
