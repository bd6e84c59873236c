/*
 * Runs a StandInBackend for client tests and builds an in-memory configuration that points API_URL
 * and the only fallback host at it. Api builds an ApiService whose host selector is shared with
 * its failover handler. ControlAsync posts JSON to the server's own paths through a separate
 * HttpClient to steer it during a test. WithinAsync bounds a test's wait for a signal to ten
 * seconds.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Stubs.Backend;
using WpfLockscreen.Services;

namespace WpfLockscreen.Tests;

/// <summary>The stand-in backend on a free 127.0.0.1 port, and the client's configuration for it.</summary>
internal sealed class TestBackend : IAsyncDisposable
{
    public const string Space = "0e75aab7-9d05-4c87-b837-ebf394f47f9d";
    public const string Facility = "1e56b3f9-16c0-49df-9a27-c2677f960a6f";
    /// <summary>
    /// One shared client for ControlAsync calls, separate from the ApiService under test.
    /// </summary>
    private static readonly HttpClient Http = new();

    private TestBackend(StandInBackend server) => Server = server;

    public StandInBackend Server { get; }

    public string Url => Server.Url;

    /// <summary>
    /// Port 0 lets the operating system pick a free port, and the chosen address is then read back
    /// through Url.
    /// </summary>
    public static async Task<TestBackend> StartAsync() => new(await StandInBackend.StartAsync(0));

    /// <summary>API_URL (default: this stand-in) with this stand-in as the only fallback.</summary>
    public IConfiguration Config(string? apiUrl = null, params (string Key, string? Value)[] extra)
    {
        var values = new Dictionary<string, string?>
        {
            ["API_URL"] = apiUrl ?? Url,
            ["API_FALLBACK_URLS:0"] = Url,
            ["ClubUserEmail"] = "bay@stand-in.test",
            ["ClubUserPassword"] = "stand-in",
            ["SimulatorId"] = Space,
            ["FacilityId"] = Facility,
        };
        // Extra entries override the defaults key by key, so a caller can replace SimulatorId or
        // set a key to null.
        foreach (var (key, value) in extra)
        {
            values[key] = value;
        }

        return new ConfigurationBuilder().AddInMemoryCollection(values).Build();
    }

    public static ApiService Api(IConfiguration config)
    {
        // The same selector goes to both the service and the failover handler, so a failover seen
        // by one is seen by the other.
        var hosts = new ApiHostSelector(config);
        return new ApiService(config, hosts, new ApiHostFailoverHandler(hosts), NullLogger<ApiService>.Instance);
    }

    public async Task<ApiService> LoggedInApiAsync()
    {
        var api = Api(Config());
        Assert.True(await api.LoginAsync());
        return api;
    }

    public async Task<string> ControlAsync(string path, object body)
    {
        using var response = await Http.PostAsJsonAsync(Url + path, body);
        // A non-success status throws here, so a failed control call fails the test instead of
        // returning an error body.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Throws TimeoutException if the source is not completed within ten seconds.
    /// </summary>
    public static async Task<T> WithinAsync<T>(TaskCompletionSource<T> source) => await source.Task.WaitAsync(TimeSpan.FromSeconds(10));

    public ValueTask DisposeAsync() => Server.DisposeAsync();
}
