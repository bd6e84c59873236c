// Stand-in for a PJLink projector (a device) on 127.0.0.1. Each connection is one session: the
// greeting is "PJLINK 0", or with a password "PJLINK 1 <seed>", and then the first command must
// carry the MD5 digest of seed + password ("PJLINK ERRA" and the connection is closed otherwise).
// Answers the class 1 commands the PJLink library sends; power on and off pass through a
// warm-up / cool-down (POWR=3 / POWR=2), during which power commands answer ERR3.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Stubs.Projector;

public sealed class FakeProjector : IDisposable
{
    private readonly TcpListener _listener;
    private readonly string? _password;
    private readonly TimeSpan _transition;
    private readonly object _gate = new();
    private int _power; // the POWR digit: 0 standby, 1 on, 2 cooling, 3 warming up
    private DateTime _settlesAtUtc;
    private DateTime _litSinceUtc;
    private TimeSpan _lampTime;
    private string _input = "31";
    private string _mute = "30";

    private FakeProjector(int port, string? password, TimeSpan transition)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _password = string.IsNullOrEmpty(password) ? null : password;
        _transition = transition;
    }

    /// <summary>Starts listening on 127.0.0.1:<paramref name="port"/> (0 picks a free port).</summary>
    public static FakeProjector Start(int port, string? password = null, TimeSpan? transition = null)
    {
        var projector = new FakeProjector(port, password, transition ?? TimeSpan.FromSeconds(2));
        projector._listener.Start();
        _ = projector.AcceptAsync();
        return projector;
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>The POWR digit: 0 standby, 1 on, 2 cooling, 3 warming up.</summary>
    public int Power
    {
        get { lock (_gate) { Settle(); return _power; } }
    }

    public void Dispose() => _listener.Stop();

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; } // stopped
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var seed = _password == null ? null : Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
                await WriteAsync(stream, seed == null ? "PJLINK 0" : "PJLINK 1 " + seed);
                for (var first = true; await ReadLineAsync(stream) is { } line; first = false)
                {
                    if (first && seed != null)
                    {
                        var digest = Convert.ToHexString(MD5.HashData(Encoding.ASCII.GetBytes(seed + _password))).ToLowerInvariant();
                        if (!line.StartsWith(digest, StringComparison.OrdinalIgnoreCase))
                        {
                            await WriteAsync(stream, "PJLINK ERRA");
                            return;
                        }

                        line = line[digest.Length..].TrimStart();
                    }

                    var head = line.Length >= 6 && line[0] == '%' ? line[..6].ToUpperInvariant() : "%1" + line.PadRight(4)[..4];
                    await WriteAsync(stream, head + "=" + Answer(head[2..], line.Length > 7 ? line[7..].Trim() : string.Empty));
                }
            }
            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
            {
                // The controller hung up.
            }
        }
    }

    private string Answer(string body, string parameter)
    {
        lock (_gate)
        {
            Settle();
            var query = parameter == "?";
            switch (body)
            {
                case "POWR" when query: return _power.ToString();
                case "POWR" when parameter is "0" or "1":
                    if (_power is 2 or 3) return "ERR3";
                    var on = parameter == "1";
                    if (on != (_power == 1))
                    {
                        var now = DateTime.UtcNow;
                        if (on) _litSinceUtc = now; else _lampTime += now - _litSinceUtc;
                        _power = on ? 3 : 2;
                        _settlesAtUtc = now + _transition;
                    }

                    return "OK";
                case "POWR": return "ERR2";
                case "ERST" when query: return "000000";
                case "LAMP" when query:
                    var lit = _power is 1 or 3;
                    return $"{(int)(_lampTime + (lit ? DateTime.UtcNow - _litSinceUtc : TimeSpan.Zero)).TotalHours} {(lit ? 1 : 0)}";
                case "INPT" or "AVMT" when _power != 1: return "ERR3";
                case "INPT" when query: return _input;
                case "INPT" when parameter.Length == 2 && parameter[0] is >= '1' and <= '5' && parameter[1] is >= '1' and <= '9':
                    _input = parameter;
                    return "OK";
                case "AVMT" when query: return _mute;
                case "AVMT" when parameter.Length == 2 && parameter[0] is '1' or '2' or '3' && parameter[1] is '0' or '1':
                    _mute = parameter;
                    return "OK";
                case "INPT" or "AVMT": return "ERR2";
                case "NAME" when query: return "Stand-in projector";
                case "INF1" when query: return "Stand-in";
                case "INF2" when query: return "PJLink class 1";
                case "CLSS" when query: return "1";
                default: return "ERR1";
            }
        }
    }

    // Caller holds _gate: ends a warm-up or cool-down whose time is up.
    private void Settle()
    {
        if (_power is 2 or 3 && DateTime.UtcNow >= _settlesAtUtc)
        {
            _power = _power == 3 ? 1 : 0;
        }
    }

    private static Task WriteAsync(NetworkStream stream, string line)
        => stream.WriteAsync(Encoding.ASCII.GetBytes(line + "\r")).AsTask();

    // PJLink lines end in CR; a LF is skipped. Null once the peer closed.
    private static async Task<string?> ReadLineAsync(NetworkStream stream)
    {
        var line = new StringBuilder();
        var buffer = new byte[1];
        while (await stream.ReadAsync(buffer) == 1)
        {
            if (buffer[0] == '\r') return line.ToString();
            if (buffer[0] != '\n') line.Append((char)buffer[0]);
        }

        return null;
    }
}
