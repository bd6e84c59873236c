using System.Net.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace WpfLockscreen.Services;

/// <summary>
/// Which API origin the client talks to right now.
///
/// The backend is equally at home on its own domain (custom hostname already routed on
/// the server) and under a <c>*.onrender.com</c> URL deployed in parallel as a
/// redundancy - and the two serve the same data, both keyed on the same shared secret
/// and both writing the same database. Requests go to the primary (<c>API_URL</c>)
/// while it is reachable; as soon as the DNS lookup or the connect says it is not
/// (<see cref="IsUnreachable"/>), traffic moves to the next origin in the list - so a
/// dead custom hostname puts every user on the fallback instance within milliseconds of
/// the first request, instead of after a manual config change and a restart.
///
/// Once on a fallback the selector tries the primary again after
/// <see cref="RetryPreferredAfter"/> has passed, so a stack that comes back is preferred
/// again without anyone doing anything.
/// </summary>
public sealed class ApiHostSelector
{
    public const string DefaultPrimary = "https://api.primary-host.example";
    public const string DefaultFallback = "https://fallback-api.example";

    private readonly string[] _hosts;
    private readonly ILogger<ApiHostSelector> _logger;
    private readonly object _gate = new();
    private int _active;
    private DateTime _activeSinceUtc;

    /// <summary>Origins (scheme + host + port) in preference order. Never empty.</summary>
    public IReadOnlyList<string> Hosts => _hosts;

    /// <summary>How long the client stays on a fallback before re-probing the primary.</summary>
    public static readonly TimeSpan RetryPreferredAfter = TimeSpan.FromMinutes(10);

    /// <summary>
    /// How long a connection may take to establish before it is treated as unreachable.
    /// The OS default for a lost SYN is ~20 s, and a partial v4/v6 outage can make the
    /// handshake stall rather than fail fast - without this, such a host would hang the
    /// very first probe for the whole stack before the client could fail over at all.
    /// </summary>
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);

    public ApiHostSelector(IConfiguration configuration, ILogger<ApiHostSelector>? logger = null)
    {
        _logger = logger!;

        string primary = configuration["API_URL"] ?? DefaultPrimary;
        // The fallback list is a JSON array in the secrets config (lists don't fit the
        // flat KEY=value env override).
        string[] fallbacks = configuration.GetSection("API_FALLBACK_URLS").Get<string[]>()
            ?? new[] { DefaultFallback };

        // Primary first, duplicates collapsed (a fallback equal to the primary is noise).
        _hosts = new[] { primary }.Concat(fallbacks)
            .Select(Origin).Where(origin => origin is not null).Select(origin => origin!)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (_hosts.Length == 0)
            _hosts = new[] { DefaultPrimary };
    }

    /// <summary>The origin currently in use.</summary>
    public string Current
    {
        get
        {
            lock (_gate)
            {
                // On the preferred origin nothing to probe; otherwise periodically retry it.
                if (_active != 0 && DateTime.UtcNow - _activeSinceUtc > RetryPreferredAfter)
                {
                    _active = 0;
                    _logger?.LogInformation("[API-HOST] Trying preferred API host {Host} again", _hosts[0]);
                }
                return _hosts[_active];
            }
        }
    }

    /// <summary>True when <paramref name="url"/> points at one of the configured API origins.</summary>
    public bool IsApiUrl(Uri url) => IndexOf(url) >= 0;

    /// <summary>
    /// <paramref name="url"/> re-targeted at <paramref name="origin"/> (default:
    /// <see cref="Current"/>), with scheme and port switched along - only when it points
    /// at one of the configured API origins; anything else is returned unchanged.
    /// A secret in the query survives verbatim, so no re-encoding or re-signing is needed.
    /// </summary>
    public Uri Rewrite(Uri url, string? origin = null)
    {
        if (IndexOf(url) < 0)
            return url;

        Uri target = new(origin ?? Current);
        return new UriBuilder(url)
        {
            Scheme = target.Scheme,
            Host = target.Host,
            Port = target.Port
        }.Uri;
    }

    /// <summary>
    /// <paramref name="url"/> (a configured absolute API URL - the absolute-or-relative
    /// resolution must already have happened) re-targeted at <see cref="Current"/>, as a
    /// trailing-slash-free string for building request URLs by concatenation.
    /// </summary>
    public string Rewrite(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
            return url;
        return Rewrite(uri).ToString().TrimEnd('/');
    }

    /// <summary>
    /// Every configured origin's rendering of <paramref name="url"/>, the <see cref="Current"/>
    /// one first - for the reconnect probes, which walk the whole list in the same order the
    /// user was followed to a fallback. Exactly <c>{url}</c> for a non-API URL.
    /// </summary>
    public IReadOnlyList<string> Candidates(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || IndexOf(uri) < 0)
            return new[] { url };

        string current = Current;
        return new[] { current }.Concat(_hosts.Where(h => h != current))
            .Select(host => Rewrite(uri, host).ToString().TrimEnd('/')).ToArray();
    }

    /// <summary>
    /// Reports that <paramref name="url"/> could not reach its (API) host at the
    /// connection level, switching over to the next origin if it was the active one.
    /// Reports against a non-active origin - e.g. a request that was already in flight
    /// during the switch - are ignored, so concurrent failures count once.
    /// </summary>
    public void ReportUnreachable(Uri url)
    {
        int index = IndexOf(url);
        if (index < 0 || _hosts.Length < 2)
            return;

        lock (_gate)
        {
            if (index != _active)
                return; // raced with an earlier failover
            _active = (_active + 1) % _hosts.Length; // with two origins: to the other one
            _activeSinceUtc = DateTime.UtcNow;
            _logger?.LogWarning("[API-HOST] {Failed} unreachable - switching to {Host}",
                _hosts[index], _hosts[_active]);
        }
    }

    /// <summary><see cref="ReportUnreachable(Uri)"/> for call sites that know the URL only as a string.</summary>
    public void ReportUnreachable(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
            ReportUnreachable(uri);
    }

    /// <summary>
    /// True for exceptions that mean "the host cannot be reached at all" - name
    /// resolution failing, the connection failing, or the secure connection failing.
    /// Walks the inner-exception chain (socket failures arrive wrapped in an
    /// <see cref="HttpRequestException"/>). An HTTP error response - even a 500 - is a
    /// reachable host answering badly, and deliberately does not count: failing over away
    /// from a slow-but-working primary to a host nobody has data for yet would be pointless.
    /// </summary>
    public static bool IsUnreachable(Exception ex)
    {
        while (ex is not null)
        {
            if (ex is HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError
                    or HttpRequestError.ConnectionError or HttpRequestError.SecureConnectionError })
                return true;
            ex = ex.InnerException!;
        }
        return false;
    }

    private int IndexOf(Uri url)
    {
        for (int i = 0; i < _hosts.Length; i++)
        {
            Uri host = new(_hosts[i]);
            if (string.Equals(host.Host, url.Host, StringComparison.OrdinalIgnoreCase)
                && host.Port == url.Port
                && string.Equals(host.Scheme, url.Scheme, StringComparison.OrdinalIgnoreCase))
                return i;
        }
        return -1;
    }

    /// <summary>
    /// scheme://host[:port] of <paramref name="url"/>, or <c>null</c> when it is not an
    /// absolute http(s) URL - path/slash differences must never split a configured origin
    /// set into two entries for the same host.
    /// </summary>
    private static string? Origin(string? url)
    {
        if (Uri.TryCreate(url?.Trim(), UriKind.Absolute, out Uri? uri)
            && uri.Scheme is "https" or "http")
            return uri.GetLeftPart(UriPartial.Authority);
        return null;
    }
}
