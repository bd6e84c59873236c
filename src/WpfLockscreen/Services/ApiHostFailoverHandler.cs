using System.Net.Http;
using Microsoft.Extensions.Logging;

namespace WpfLockscreen.Services;

/// <summary>
/// Client-side failover for the API origin (see <see cref="ApiHostSelector"/> for the
/// full design). Inner handler of the backend <c>HttpClient</c>: every outgoing request
/// whose host belongs to the configured API origin set is re-targeted at the selector's
/// active origin, and a connection-level failure - "host doesn't resolve / won't accept"
/// - retries the request once on the next origin in the list before it can reach the
/// caller. Only API traffic is rewritten; anything else passes through untouched.
/// </summary>
public sealed class ApiHostFailoverHandler : DelegatingHandler
{
    private readonly ApiHostSelector _hosts;
    private readonly ILogger<ApiHostFailoverHandler> _logger;

    public ApiHostFailoverHandler(ApiHostSelector hosts, ILogger<ApiHostFailoverHandler>? logger = null)
    {
        _hosts = hosts;
        _logger = logger!;
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Not API traffic (avatars, covers, remote GIFs, ...) - leave it alone, no
        // failover either: a different host being down says nothing about the API.
        if (request.RequestUri is null || !_hosts.IsApiUrl(request.RequestUri))
            return await base.SendAsync(request, cancellationToken);

        // One extra attempt per configured origin beyond the active one: with two
        // origins that is the active one plus one fallback.
        int maxAttempts = _hosts.Hosts.Count;
        for (int attempt = 1; ; attempt++)
        {
            request.RequestUri = _hosts.Rewrite(request.RequestUri);
            try
            {
                return await base.SendAsync(request, cancellationToken);
            }
            catch (HttpRequestException ex) when (ApiHostSelector.IsUnreachable(ex) && attempt < maxAttempts)
            {
                _logger?.LogWarning("[API-HOST] {Host} unreachable ({Error}); retrying on the next host",
                    request.RequestUri.GetLeftPart(UriPartial.Authority), ex.HttpRequestError);
                _hosts.ReportUnreachable(request.RequestUri);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && attempt < maxAttempts)
            {
                // The per-connection connect timeout expired - treat it like the refusal
                // it effectively is and move on.
                _logger?.LogWarning("[API-HOST] {Host} connect timed out; retrying on the next host",
                    request.RequestUri.GetLeftPart(UriPartial.Authority));
                _hosts.ReportUnreachable(request.RequestUri);
            }
        }
    }
}
