namespace WpfLockscreen.Services.Interfaces;

using Newtonsoft.Json.Linq;
using WpfLockscreen.Models;
using WpfLockscreen.Models.ApiResponses;

public interface IApiService
{
    /// <summary>Whether the service holds a valid bearer token.</summary>
    bool IsAuthenticated { get; }

    /// <summary>
    /// Logs in using credentials from ISecretsService / AppConfig.
    /// </summary>
    System.Threading.Tasks.Task<bool> LoginAsync();

    /// <summary>
    /// Logs in with explicit credentials - used for user-entered credentials
    /// in settings.
    /// </summary>
    System.Threading.Tasks.Task<bool> LoginAsync(
        string email, string password);

    /// <summary>
    /// Fetches simulators and course product assignments.
    /// </summary>
    System.Threading.Tasks.Task<SimulatorsResponse?>
        FetchSimulatorsAsync();

    /// <summary>Fetches the bookings list. allowCachedFallback controls whether
    /// cached bookings may be returned when the request fails.</summary>
    System.Threading.Tasks.Task<JArray?> FetchBookingsAsync(
        System.Threading.CancellationToken cancellationToken =
            default,
        bool allowCachedFallback = true,
        bool isInitializationFetch = false);

    /// <summary>Fetches the active advertisement metadata; null on failure.</summary>
    System.Threading.Tasks.Task<JObject?>
        FetchAdvertisementAsync(
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>Fetches the active logo metadata; null on failure.</summary>
    System.Threading.Tasks.Task<JObject?> FetchLogoAsync(
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>Fetches application settings for a specific simulator id.</summary>
    System.Threading.Tasks.Task<AppSettings?>
        FetchAppSettingsAsync(string? spaceId = null,
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Fetches the client theme overrides. Null means no overrides are set.
    /// </summary>
    System.Threading.Tasks.Task<ClientThemeDto?>
        FetchClientThemeAsync(
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Derives the identity string used to identify this simulator on the
    /// status endpoint.
    /// </summary>
    System.Threading.Tasks.Task<string?> GetLoginIdentityAsync();

    /// <summary>
    /// Posts a screen status report to POST /api/simulator/status.
    /// </summary>
    System.Threading.Tasks.Task<StatusReportAck?>
        PostStatusReportAsync(
        ScreenStatusRequest request,
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Posts a screen status report to POST /api/simulator/status.
    /// </summary>
    System.Threading.Tasks.Task<bool> PostScreenStatusAsync(
        ScreenStatusRequest request,
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>Returns true if the operating system has internet connectivity.</summary>
    bool IsInternetAvailable();

    /// <summary>
    /// Returns the current bearer token for use by services that need to
    /// make authenticated requests directly (e.g. ValidateCodeAsync).
    /// </summary>
    string? GetBearerToken();

    /// <summary>
    /// Gets an HttpClient for making authenticated API calls.
    /// </summary>
    System.Net.Http.HttpClient GetAuthenticatedHttpClient();

    /// <summary>
    /// Gets the base URL for the API (e.g. "https://api.example").
    /// </summary>
    string GetBaseUrl();
}
