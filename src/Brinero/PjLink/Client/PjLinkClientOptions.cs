namespace Brinero.PjLink.Client;

using System;

public sealed class PjLinkClientOptions
{
    public string Host { get; set; } = string.Empty;

    public int Port { get; set; } = 4352;

    public PjLinkClass PjLinkClass { get; set; } = PjLinkClass.Class1;

    public PjLinkAuthMode AuthMode { get; set; }

    public string? Password { get; set; }

    // Every timeout is enforced with CancellationTokenSource.CancelAfter.
    // CancelAfter bounds WAITING, not API RETURN - an abandoned socket read still
    // completes on its own later, so disposing everything the timeout cancels is
    // mandatory.
    public int ConnectTimeoutMs { get; set; } = 2000;

    public int ReadTimeoutMs { get; set; } = 3000;

    public int CommandTimeoutMs { get; set; } = 5000;

    public int FailureThreshold { get; set; } = 3;

    public int BreakerResetMs { get; set; } = 30000;

    public int MaxLineLength { get; set; } = 256;

    public string Endpoint => $"{this.Host}:{this.Port}";

    public PjLinkClientOptions Clone() => (PjLinkClientOptions)this.MemberwiseClone();

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(this.Host))
        {
            throw new ArgumentException("PJLink host is required", nameof(this.Host));
        }

        if (this.Port is <= 0 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(this.Port), this.Port, "PJLink port must be 1..65535");
        }
    }
}
