using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using WpfLockscreen.Models;
using WpfLockscreen.Services.Interfaces;

namespace WpfLockscreen.Services.Theming;

/// <summary>
/// Keeps the lockscreen's brand palette in step with the admin's client branding.
/// <para>
/// The server is consulted on the three triggers that can change the answer - user
/// switch (<see cref="IAppSettingsService.SettingsUpdated"/>), app start
/// (<see cref="RefreshAsync"/>) and the <c>RefreshTheme</c> push - and for nothing
/// else: no polling, no timer, no repeated reads while sitting on one screen.
/// </para>
/// <para>
/// The last palette WE DECIDED TO SHOW is cached per client. It is consulted only
/// when the API is unreachable, and only when the current user is the same login
/// that cache was written for - so a PC that switches between two departments
/// shows the right palette with no network, and one that never served an admin
/// branding shows the default rather than another department's.
/// </para>
/// <para>
/// The cache deliberately holds the admin's resolved choice, never the login name
/// behind it.
/// </para>
/// <para>The application never crashes over any of this: an unreachable server, a
/// corrupt cache and a malformed colour all end with the existing palette standing.</para>
/// </summary>
public sealed class LockscreenThemeService : IDisposable
{
    /// <summary>
    /// The command pushed to this client when its theme may have changed. The
    /// client is never told WHAT changed; it simply fetches the theme again.
    /// </summary>
    public const string RefreshCommand = "RefreshTheme";

    /// <summary>What survives an unreachable API startup, for EXACTLY one identity.</summary>
    private sealed class CacheEntry
    {
        /// <summary>The client the palette was resolved for.</summary>
        public int ClientId { get; set; }

        /// <summary>
        /// Fingerprint of the login the palette was served to. The cached palette
        /// is not used for any other user, because it may be another department's
        /// branding - or another PC's.
        /// </summary>
        public string IdentityFingerprint { get; set; } = "";

        public ClientThemeDto Theme { get; set; } = new();
    }

    private readonly IApiService _api;
    private readonly IAppSettingsService _settings;
    private readonly ISignalRService _signalR;
    private readonly IThemeResourceSink _sink;
    private readonly ILogger<LockscreenThemeService> _logger;
    private readonly string _cacheDirectory;

    /// <summary>
    /// Dark and light are two palettes, never one filtered to fit the background.
    /// </summary>
    private readonly bool _isLightMode;

    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// A refresh asked for while another is running is not a new fetch - the work
    /// in hand already asked once, and nothing has changed in between. It is
    /// remembered here and the refresher does one MORE fetch after the one it is
    /// finishing, so that the LAST event is always acted on: had a later event
    /// been dropped rather than remembered, its own request may already have been
    /// answered from before the admin's latest save.
    /// </summary>
    private int _dirty;

    private string? _appliedHash;

    /// <summary>The client id last seen in the settings; it keys the offline cache.</summary>
    private int _lastKnownClientId;

    public LockscreenThemeService(
        IApiService api,
        IAppSettingsService settings,
        ISignalRService signalR,
        IThemeResourceSink sink,
        IConfiguration configuration,
        ILogger<LockscreenThemeService> logger)
        : this(api, settings, signalR, sink, configuration, logger, DefaultCacheDirectory())
    {
    }

    /// <summary>Constructor that takes the cache directory explicitly.</summary>
    internal LockscreenThemeService(
        IApiService api,
        IAppSettingsService settings,
        ISignalRService signalR,
        IThemeResourceSink sink,
        IConfiguration configuration,
        ILogger<LockscreenThemeService> logger,
        string cacheDirectory)
    {
        _api = api;
        _settings = settings;
        _signalR = signalR;
        _sink = sink;
        _logger = logger;
        _cacheDirectory = cacheDirectory;
        _isLightMode = string.Equals(configuration["ThemeMode"], "Light", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The hash of the palette currently on screen (<c>null</c> = the built-in one).</summary>
    public string? AppliedHash => Volatile.Read(ref _appliedHash);

    /// <summary>
    /// Wires the triggers. Safe to call when SignalR is absent or offline - the push
    /// is then simply one that never arrives.
    /// </summary>
    public void Start()
    {
        _settings.SettingsUpdated += OnSettingsUpdated;

        if (_signalR is not null)
        {
            _signalR.OnCommandReceived += OnCommandReceived;
        }
    }

    /// <summary>
    /// <see cref="IAppSettingsService.SettingsUpdated"/>. The event already carries
    /// the settings just fetched for the new user, so its ClientId is used to note
    /// the cache key before the refresh begins.
    /// </summary>
    private void OnSettingsUpdated(object? sender, AppSettings settings)
    {
        if (settings.ClientId > 0)
        {
            Volatile.Write(ref _lastKnownClientId, settings.ClientId);
        }

        _ = RefreshAsync();
    }

    private void OnCommandReceived(string command, object data)
    {
        if (!string.Equals(command, RefreshCommand, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _logger.LogInformation("RefreshTheme push received");
        _ = RefreshAsync();
    }

    /// <summary>
    /// Fetches the current picture and applies it if it differs. Safe to call at any
    /// time; concurrent calls coalesce.
    /// </summary>
    public async Task RefreshAsync()
    {
        // Recorded BEFORE the gate is asked for, so the call that owns the gate can see it afterwards.
        Interlocked.Exchange(ref _dirty, 1);

        while (Volatile.Read(ref _dirty) == 1)
        {
            if (!await _gate.WaitAsync(0).ConfigureAwait(false))
            {
                // Another caller owns the refresh; it re-asks until it finds the flag clear.
                return;
            }

            try
            {
                while (Interlocked.Exchange(ref _dirty, 0) == 1)
                {
                    await RefreshOnceAsync().ConfigureAwait(false);
                }
            }
            finally
            {
                _gate.Release();
            }
        }
    }

    private async Task RefreshOnceAsync()
    {
        try
        {
            var theme = await _api.FetchClientThemeAsync().ConfigureAwait(false);

            if (theme is null)
            {
                // API unreachable. Only useful at startup, when nothing has been
                // applied yet - and only for the user the cache was written for.
                if (_appliedHash is null)
                {
                    await TryApplyCachedAsync().ConfigureAwait(false);
                }

                return;
            }

            if (!await ApplyAsync(theme).ConfigureAwait(false))
            {
                return;
            }

            var identity = await _api.GetLoginIdentityAsync().ConfigureAwait(false);

            if (theme.IsDefault)
            {
                // Nothing is remembered for a client with no admin branding, so a
                // department admin added later cannot lose to a stale cache.
                DeleteCache(theme.ClientId);
            }
            else
            {
                SaveCache(theme, identity);
            }
        }
        catch (Exception ex)
        {
            // This runs on a SettingsUpdated / push path that no caller awaits, so
            // anything that escaped would surface as an unobserved task exception.
            // A broken theme must never do that to the user's session.
            _logger.LogWarning(ex, "Theme refresh failed - keeping the current theme");
        }
    }

    /// <returns>Whether the theme was applied (it could fail on a malformed colour).</returns>
    private async Task<bool> ApplyAsync(ClientThemeDto theme)
    {
        if (string.IsNullOrEmpty(theme.Palette.Hash))
        {
            // A theme without an identity would apply on every push and could never
            // be suppressed. Refuse it.
            _logger.LogWarning("Client theme without a palette hash - ignored");
            return false;
        }

        if (theme.Palette.Hash == _appliedHash)
        {
            return true; // nothing to do - and the dictionary is not rewritten
        }

        var mode = theme.IsDefault
            ? null
            : _isLightMode ? theme.Palette.Light : theme.Palette.Dark;

        try
        {
            await _sink.ApplyAsync(mode).ConfigureAwait(false);
        }
        catch (FormatException ex)
        {
            // API theme data is mutable wire data. A bad colour must not remove
            // the sign-in surface; keep the currently-applied palette and try again
            // on the next SettingsUpdated / RefreshTheme push.
            _logger.LogWarning(ex, "Client theme has an invalid colour - keeping the current theme");
            return false;
        }

        Volatile.Write(ref _appliedHash, theme.Palette.Hash);

        _logger.LogInformation(
            "Lockscreen theme applied for client {ClientId} ({Kind}, hash {Hash})",
            theme.ClientId,
            theme.IsDefault ? "default" : "custom",
            theme.Palette.Hash[..Math.Min(12, theme.Palette.Hash.Length)]);

        return true;
    }

    /// <summary>
    /// Applies the last palette this PC was shown, but only to the login that it
    /// was shown to.
    /// </summary>
    private async Task TryApplyCachedAsync()
    {
        var clientId = Volatile.Read(ref _lastKnownClientId);
        if (clientId <= 0)
        {
            return;
        }

        var path = CachePath(clientId);
        if (!File.Exists(path))
        {
            return;
        }

        CacheEntry? entry;
        try
        {
            var json = await File.ReadAllTextAsync(path).ConfigureAwait(false);
            entry = JsonConvert.DeserializeObject<CacheEntry>(json);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Theme cache {Path} unreadable - ignored", path);
            return;
        }

        var identity = Fingerprint(await _api.GetLoginIdentityAsync().ConfigureAwait(false));

        if (entry is null
            || entry.ClientId != clientId
            || entry.Theme.ClientId != clientId
            || string.IsNullOrEmpty(identity)
            || entry.IdentityFingerprint != identity)
        {
            _logger.LogInformation(
                "Theme cache for client {ClientId} does not match this PC's login - not used", clientId);
            return;
        }

        if (await ApplyAsync(entry.Theme).ConfigureAwait(false))
        {
            _logger.LogInformation("Applied cached theme for client {ClientId} (API unavailable)", clientId);
        }
    }

    private void SaveCache(ClientThemeDto theme, string? identity)
    {
        try
        {
            Directory.CreateDirectory(_cacheDirectory);

            var entry = new CacheEntry
            {
                ClientId = theme.ClientId,
                IdentityFingerprint = Fingerprint(identity),
                Theme = theme,
            };

            File.WriteAllText(CachePath(theme.ClientId), JsonConvert.SerializeObject(entry, Formatting.Indented));
        }
        catch (Exception ex)
        {
            // Not being able to cache only weakens the offline fallback.
            _logger.LogWarning(ex, "Could not cache theme for client {ClientId}", theme.ClientId);
        }
    }

    private void DeleteCache(int clientId)
    {
        try
        {
            var path = CachePath(clientId);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not delete theme cache for client {ClientId}", clientId);
        }
    }

    private string CachePath(int clientId) => Path.Combine(_cacheDirectory, $"theme.{clientId}.json");

    /// <summary>
    /// The login name itself is not written to disk - only enough of it to recognise
    /// the same user next start.
    /// </summary>
    private static string Fingerprint(string? identity) =>
        string.IsNullOrEmpty(identity) ? "" : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)));

    private static string DefaultCacheDirectory() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brinero");

    public void Dispose()
    {
        _settings.SettingsUpdated -= OnSettingsUpdated;

        if (_signalR is not null)
        {
            _signalR.OnCommandReceived -= OnCommandReceived;
        }
    }
}
