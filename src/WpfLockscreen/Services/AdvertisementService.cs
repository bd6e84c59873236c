using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using Svg.Skia;
using WpfLockscreen.Models;
using WpfLockscreen.Services.Interfaces;

namespace WpfLockscreen.Services
{
    /// <summary>
    /// Service for managing carousel advertisements from the API
    /// </summary>
    public class AdvertisementService : IAdvertisementService, IDisposable
    {
        private readonly IApiService _apiService;
        private readonly ILogger<AdvertisementService> _logger;
        private readonly HttpClient _httpClient;
        private readonly IConfiguration _configuration;
        private readonly IAppSettingsService _appSettingsService;
        private BitmapImage? _currentAd;
        private BitmapImage? _currentAdBlurred; // Pre-generated blurred background
        private BitmapImage? _currentLogo;
        private AdMediaItem? _fallbackAdItem; // Cached placeholder ad used when no ads exist
        private List<AdMediaItem> _adMediaItems = new();
        private int _currentAdIndex = 0;
        private DispatcherTimer? _rotationTimer;
        private TimeSpan _adRotationInterval = TimeSpan.FromSeconds(60);
        private bool _isRotating = false;
        private bool _isEnabled = true;

        // Configuration
        private readonly string _baseUrl;
        private readonly string _mediaCacheDirectory; // Persistent cache for ads + logo in the app data dir
        private string? _logoCachePath; // Cache file path for the currently loaded logo

        // Cache eviction: cached files (url hash + name + extension) are evicted
        // lazily once a file goes unused longer than this retention window.
        // Partial downloads (.part) are swept after a day.
        private static readonly TimeSpan CacheUnusedRetention = TimeSpan.FromDays(7);
        private const int MaxCacheStemLength = 80;
        private const string PartialFileSuffix = ".part";

        // Decode size caps: ads and logo render large but lose nothing visually
        // at these caps, while skipping a large part of the decode work.
        private const int MaxAdDecodePixelWidth = 2560;
        private const int MaxLogoDecodePixelWidth = 800;

        // Blurred background generation: downscale then blur — a blur's output is
        // low-frequency so the final quality is unchanged while the gaussian pass
        // runs on far fewer pixels.
        private const int BlurredBackgroundWidth = 480;
        private const float BlurredBackgroundSigma = 8f;

        // Fallback logo path (shipped with the app)
        private readonly string _fallbackLogoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images", "brinero-logo-white.svg");
        // Fallback ad shown when no advertisements are available
        private readonly string _fallbackAdPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images", "default-ad-placeholder.png");

        public event EventHandler? AdvertisementChanged;
        public event EventHandler? LogoChanged;
        public event EventHandler<AdRotationEventArgs>? AdRotationChanged;

        public AdvertisementService(
            IApiService apiService,
            ILogger<AdvertisementService> logger,
            HttpClient httpClient,
            IConfiguration configuration,
            IAppSettingsService appSettingsService)
        {
            _apiService = apiService;
            _logger = logger;
            _httpClient = httpClient;
            _configuration = configuration;
            _appSettingsService = appSettingsService ?? throw new ArgumentNullException(nameof(appSettingsService));
            _baseUrl = _configuration["API_URL"] ?? string.Empty;

            // Set up directory paths.
            var appDirectory = AppDomain.CurrentDomain.BaseDirectory;
            _mediaCacheDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Brinero", "MediaCache");

            // The old video-copy cache is obsolete — drop it so stale files don't sit on disk.
            try
            {
                var legacyVideoCache = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Brinero", "VideoCache");
                if (Directory.Exists(legacyVideoCache))
                {
                    Directory.Delete(legacyVideoCache, recursive: true);
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Could not remove legacy VideoCache directory");
            }

            // Log configuration for debugging
            _logger.LogInformation("🎯 AdvertisementService initialized - BaseURL: {BaseUrl}", _baseUrl);
            _logger.LogInformation("📹 Video cache directory: {CacheDir}", _mediaCacheDirectory);
            
            // Ensure directories exist
            var adsDirectory = Path.Combine(appDirectory, "ads");
            if (!Directory.Exists(adsDirectory))
            {
                Directory.CreateDirectory(adsDirectory);
                _logger.LogInformation("📁 Created ads directory: {Directory}", adsDirectory);
            }

            var imagesDirectory = Path.Combine(appDirectory, "Images");
            if (!Directory.Exists(imagesDirectory))
            {
                Directory.CreateDirectory(imagesDirectory);
                _logger.LogInformation("📁 Created Images directory: {Directory}", imagesDirectory);
            }

            if (!Directory.Exists(_mediaCacheDirectory))
            {
                Directory.CreateDirectory(_mediaCacheDirectory);
                _logger.LogInformation("📁 Created video cache directory: {Directory}", _mediaCacheDirectory);
            }
            else
            {
                _logger.LogInformation("📁 Video cache directory exists with {Count} cached file(s)", Directory.GetFiles(_mediaCacheDirectory).Length);
            }

            // Listen for settings updates
            _appSettingsService.SettingsUpdated += OnSettingsUpdated;

            // Use CurrentSettings directly; it is available immediately and
            // the SettingsUpdated event handles later updates.
            var currentSettings = _appSettingsService.CurrentSettings;
            _isEnabled = currentSettings.EnableAdvertisements;
            _adRotationInterval = TimeSpan.FromSeconds(currentSettings.AdRotationIntervalSeconds);

            _logger.LogInformation("⚙️ Initial advertisement settings from CurrentSettings - Enabled: {Enabled}, Interval: {Interval}s",
                _isEnabled, _adRotationInterval.TotalSeconds);
        }

        private void OnSettingsUpdated(object? sender, AppSettings settings)
        {
            _logger.LogInformation("📝 Advertisement settings updated event fired - Enabled: {Enabled}, Interval: {Interval}s",
                settings.EnableAdvertisements, settings.AdRotationIntervalSeconds);

            UpdateAdvertisementSettings();
        }

        private void UpdateAdvertisementSettings()
        {
            var settings = _appSettingsService.CurrentSettings;
            var oldEnabled = _isEnabled;
            var oldInterval = _adRotationInterval;

            _isEnabled = settings.EnableAdvertisements;
            _adRotationInterval = TimeSpan.FromSeconds(settings.AdRotationIntervalSeconds);

            _logger.LogInformation("⚙️ Updating advertisement settings - Enabled: {Enabled}, Interval: {Interval}s",
                _isEnabled, _adRotationInterval.TotalSeconds);

            // Update timer interval if changed
            if (_rotationTimer != null && oldInterval != _adRotationInterval)
            {
                _logger.LogInformation("🔄 Updating timer interval from {Old}s to {New}s",
                    oldInterval.TotalSeconds, _adRotationInterval.TotalSeconds);

                var wasRotating = _isRotating;
                if (wasRotating)
                {
                    StopRotation();
                }

                _rotationTimer.Interval = _adRotationInterval;

                if (wasRotating && _isEnabled)
                {
                    StartRotation();
                }
            }

            // Handle enable/disable
            if (_isEnabled && !oldEnabled)
            {
                _logger.LogInformation("▶️ Advertisements enabled");
                // Will start rotation when ads are loaded
            }
            else if (!_isEnabled && oldEnabled)
            {
                _logger.LogInformation("⏸️ Advertisements disabled");
                StopRotation();
            }
        }

        /// <summary>
        /// Ensures rotation timer is initialized with correct interval from settings
        /// This protects against timer drift or incorrect initialization
        /// </summary>
        private void EnsureRotationTimerInitialized()
        {
            // Always re-check settings to catch late loads
            var currentIntervalFromSettings = TimeSpan.FromSeconds(
                _appSettingsService.CurrentSettings.AdRotationIntervalSeconds);

            // If _adRotationInterval doesn't match current settings, update it
            if (_adRotationInterval != currentIntervalFromSettings)
            {
                _logger.LogWarning("⚠️ Ad rotation interval mismatch detected! Local: {LocalInterval}s, Settings: {SettingsInterval}s - correcting to settings value",
                    _adRotationInterval.TotalSeconds, currentIntervalFromSettings.TotalSeconds);
                _adRotationInterval = currentIntervalFromSettings;
            }

            if (_rotationTimer == null)
            {
                _rotationTimer = new DispatcherTimer { Interval = _adRotationInterval };
                _rotationTimer.Tick += OnRotationTimerTick;
                _logger.LogInformation("⏱️ Ad rotation timer initialized with interval: {Interval} seconds", _adRotationInterval.TotalSeconds);
            }
            else if (_rotationTimer.Interval != _adRotationInterval)
            {
                // Timer interval doesn't match settings - correct it!
                var oldInterval = _rotationTimer.Interval.TotalSeconds;
                _rotationTimer.Interval = _adRotationInterval;
                _logger.LogWarning("⚠️ Ad rotation timer interval was OUT OF SYNC! Changed from {OldInterval}s to {NewInterval}s",
                    oldInterval, _adRotationInterval.TotalSeconds);
            }
            else
            {
                _logger.LogDebug("✅ Ad rotation timer interval is correct: {Interval}s", _adRotationInterval.TotalSeconds);
            }
        }

        private void OnRotationTimerTick(object? sender, EventArgs e)
        {
            // Check timer interval BEFORE logging to catch drift
            var currentTimerInterval = _rotationTimer?.Interval.TotalSeconds ?? 0;
            var currentSettingsInterval = _appSettingsService.CurrentSettings.AdRotationIntervalSeconds;

            if (currentTimerInterval != currentSettingsInterval)
            {
                _logger.LogError("🚨 TIMER DRIFT DETECTED! Timer interval: {TimerInterval}s, Settings: {SettingsInterval}s - correcting now!",
                    currentTimerInterval, currentSettingsInterval);
                EnsureRotationTimerInitialized();
            }

            if (_adMediaItems.Count <= 1)
            {
                _logger.LogDebug("Only one or no ads available, skipping rotation");
                return;
            }

            // Move to next ad
            var nextIndex = (_currentAdIndex + 1) % _adMediaItems.Count;
            var nextAdItem = _adMediaItems[nextIndex];

            // If the next ad is a video, PAUSE the rotation timer instead of firing immediately.
            // The timer will resume after the video ends (via AdvanceToNextAd()).
            if (nextAdItem.MediaType == "Video")
            {
                _logger.LogInformation("⏸️ Next ad is a video — pausing timer; rotation will resume after video ends");
                StopRotation();
            }

            _currentAdIndex = nextIndex;

            _logger.LogDebug("🔄 Rotating to next ad: Index={Index}/{Total}, Type={MediaType}, FileName={FileName}, TimerInterval={Interval}s",
                _currentAdIndex, _adMediaItems.Count, nextAdItem.MediaType, nextAdItem.FileName, currentTimerInterval);

            // Update cached advertisement and raise event for images
            if (nextAdItem.MediaType == "Image" && nextAdItem.ImageSource != null)
            {
                _currentAd = nextAdItem.ImageSource;
                _currentAdBlurred = nextAdItem.BlurredBackground;
                AdvertisementChanged?.Invoke(this, EventArgs.Empty);
            }

            // Raise rotation event for all media types (videos handled by UI)
            AdRotationChanged?.Invoke(this, new AdRotationEventArgs(nextAdItem, _currentAdIndex, _adMediaItems.Count, false));
        }

        public void StartRotation()
        {
            if (!_isEnabled)
            {
                _logger.LogDebug("Advertisements disabled in settings - not starting rotation");
                return;
            }

            if (_isRotating)
            {
                _logger.LogDebug("Ad rotation already running");
                return;
            }

            if (_adMediaItems.Count > 1)
            {
                // Ensure timer is initialized before starting
                EnsureRotationTimerInitialized();

                _isRotating = true;
                _rotationTimer?.Start();
                _logger.LogInformation("▶️ Started ad rotation with {Count} ads (interval: {Interval}s)",
                    _adMediaItems.Count, _adRotationInterval.TotalSeconds);
            }
            else
            {
                _logger.LogInformation("Not starting rotation - only {Count} ad(s) available", _adMediaItems.Count);
            }
        }

        public void StopRotation()
        {
            if (!_isRotating)
                return;

            _isRotating = false;
            _rotationTimer?.Stop();
            _logger.LogInformation("⏸️ Stopped ad rotation");
        }

        public void AdvanceToNextAd()
        {
            if (_adMediaItems.Count == 0)
                return;

            if (_adMediaItems.Count == 1)
            {
                // If there's only one ad, replay it by firing rotation again.
                var singleAd = _adMediaItems[0];
                _logger.LogInformation("🔁 Only one video ad — re-firing to replay: {FileName}", singleAd.FileName);
                AdRotationChanged?.Invoke(this, new AdRotationEventArgs(singleAd, 0, 1, true));
                return;
            }

            // Advance to the ad after the video that just finished.
            var nextIndex = (_currentAdIndex + 1) % _adMediaItems.Count;
            var nextAdItem = _adMediaItems[nextIndex];
            _currentAdIndex = nextIndex;

            _logger.LogInformation("▶️ AdvanceToNextAd (post-video): Index={Index}/{Total}, Type={MediaType}, FileName={FileName}",
                _currentAdIndex, _adMediaItems.Count, nextAdItem.MediaType, nextAdItem.FileName);

            // Update cached advertisement and raise event for images
            if (nextAdItem.MediaType == "Image" && nextAdItem.ImageSource != null)
            {
                _currentAd = nextAdItem.ImageSource;
                _currentAdBlurred = nextAdItem.BlurredBackground;
                AdvertisementChanged?.Invoke(this, EventArgs.Empty);

                // Resume the timer after the video ends and the next ad is an image.
                _isRotating = false; // Reset so StartRotation() can set it true
                StartRotation();
                _logger.LogInformation("▶️ Timer rotation restarted for image ads");
            }
            else if (nextAdItem.MediaType == "Video")
            {
                // Another video — keep timer paused; next video will also call AdvanceToNextAd()
                _logger.LogInformation("📹 Next ad after video is also a video — timer stays paused");
            }

            // Raise rotation event for all media types (videos handled by UI)
            AdRotationChanged?.Invoke(this, new AdRotationEventArgs(nextAdItem, _currentAdIndex, _adMediaItems.Count, false));
        }

        public AdMediaItem? GetCurrentAdItem()
        {
            if (_adMediaItems.Count == 0)
                return null;

            var index = Math.Clamp(_currentAdIndex, 0, _adMediaItems.Count - 1);
            return _adMediaItems[index];
        }

        public async Task<BitmapImage> GetCurrentAdvertisementAsync(CancellationToken cancellationToken = default)
        {
            _logger.LogDebug("📥 GetCurrentAdvertisementAsync called - CurrentAd is null: {IsNull}", _currentAd == null);

            // Return cached advertisement if available
            if (_currentAd != null)
            {
                _logger.LogDebug("✅ Returning cached advertisement from memory");
                return _currentAd;
            }

            _logger.LogDebug("🌐 Fetching fresh advertisement from API...");
            // Otherwise refresh
            await RefreshAdvertisementAsync(cancellationToken);

            _logger.LogDebug("📤 GetCurrentAdvertisementAsync returning - CurrentAd is null: {IsNull}", _currentAd == null);
            return _currentAd!;
        }

        public async Task<BitmapImage> GetCurrentAdvertisementBlurredAsync(CancellationToken cancellationToken = default)
        {
            _logger.LogDebug("📥 GetCurrentAdvertisementBlurredAsync called - CurrentAdBlurred is null: {IsNull}", _currentAdBlurred == null);

            // Return cached blurred advertisement if available
            if (_currentAdBlurred != null)
            {
                _logger.LogDebug("✅ Returning cached blurred advertisement from memory");
                return _currentAdBlurred;
            }

            _logger.LogDebug("🌐 Fetching fresh blurred advertisement from API...");
            // Otherwise refresh (which also generates blurred version)
            await RefreshAdvertisementAsync(cancellationToken);

            _logger.LogDebug("📤 GetCurrentAdvertisementBlurredAsync returning - CurrentAdBlurred is null: {IsNull}", _currentAdBlurred == null);
            return _currentAdBlurred!;
        }

        public async Task RefreshAdvertisementAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.LogInformation("🔄 RefreshAdvertisementAsync started");

                // Stop current rotation
                StopRotation();

                // Update interval from settings
                var settings = _appSettingsService.CurrentSettings;
                var newInterval = TimeSpan.FromSeconds(settings.AdRotationIntervalSeconds);

                if (newInterval != _adRotationInterval)
                {
                    _logger.LogInformation("⏱️ Updating ad rotation interval from settings: {OldInterval}s -> {NewInterval}s",
                        _adRotationInterval.TotalSeconds, newInterval.TotalSeconds);
                    _adRotationInterval = newInterval;
                }

                _isEnabled = settings.EnableAdvertisements;

                _logger.LogInformation("⚙️ Current settings - Enabled: {Enabled}, Interval: {Interval}s",
                    _isEnabled, _adRotationInterval.TotalSeconds);

                // Fetch all advertisements from API
                var adData = await _apiService.FetchAdvertisementAsync(cancellationToken);

                // Extract ads array
                var adsArray = adData?["ads"] as JArray;

                // Clear previous ads
                _adMediaItems.Clear();
                _currentAdIndex = 0;

                if (adsArray == null || adsArray.Count == 0)
                {
                    _logger.LogWarning("⚠️ No advertisement data received from API. Data structure: {Data}",
                        adData?.ToString() ?? "null");
                }
                else
                {
                    _logger.LogInformation("📋 Advertisement data received: {Data}", adData!.ToString());
                    _logger.LogInformation("📦 Found {Count} advertisements in API response", adsArray.Count);

                    // Process each ad
                    foreach (var adToken in adsArray)
                    {
                        try
                        {
                            var downloadUrl = adToken["downloadUrl"]?.ToString();
                            var fileName = adToken["fileName"]?.ToString() ?? "unknown";
                            var apiMediaType = adToken["mediaType"]?.ToString() ?? "Image";
                            var contentType = adToken["contentType"]?.ToString() ?? "";

                            // Advertisements tagged "standing-reception" are never carousel-rotated.
                            var adTags = adToken["tags"]?.ToString() ?? "";
                            if (adTags.Split(',').Any(t => t.Trim().Equals("standing-reception", StringComparison.OrdinalIgnoreCase)))
                            {
                                _logger.LogInformation("⏭️ Skipping ad tagged standing-reception: {FileName}", fileName);
                                continue;
                            }

                            if (string.IsNullOrEmpty(downloadUrl))
                            {
                                _logger.LogWarning("⚠️ Advertisement missing downloadUrl, skipping. Ad data: {AdData}", adToken.ToString());
                                continue;
                            }

                            // Determine actual media type from file extension and contentType
                            var actualMediaType = DetectMediaType(fileName, contentType, apiMediaType);

                            var fullUrl = _baseUrl + downloadUrl;
                            _logger.LogInformation("🔗 Processing ad: {FileName}, Type: {MediaType} (detected: {ActualType}), URL: {Url}", 
                                fileName, apiMediaType, actualMediaType, fullUrl);

                            var adItem = new AdMediaItem
                            {
                                FileName = fileName,
                                MediaType = actualMediaType,
                                ContentType = contentType,
                                DownloadUrl = fullUrl
                            };

                            // For images, download bytes and create ImageSource
                            if (actualMediaType == "Image")
                            {
                                var (imageBytes, localPath) = await GetCachedMediaBytesAsync(fullUrl, fileName, cancellationToken);
                                if (imageBytes == null)
                                {
                                    // Download or read failure — already logged. Skip this slide;
                                    // the next refresh will retry.
                                    continue;
                                }
                                if (imageBytes.Length > 0)
                                {
                                    adItem.ImageSource = LoadImageFromBytes(imageBytes, MaxAdDecodePixelWidth);
                                    adItem.BlurredBackground = CreateBlurredBackground(imageBytes);

                                    if (adItem.ImageSource != null)
                                    {
                                        adItem.LocalFilePath = localPath;
                                        _logger.LogInformation("✅ Loaded image ad: {FileName} ({Size} bytes)", fileName, imageBytes.Length);
                                    }
                                    else
                                    {
                                        // Corrupt cache file — drop it so the next refresh re-downloads,
                                        // and skip this slide.
                                        TryDeleteCacheFile(localPath);
                                        continue;
                                    }
                                }
                            }
                            // For videos, cache locally first then use local path
                            else if (actualMediaType == "Video")
                            {
                                var localFilePath = await GetOrDownloadToCacheAsync(fullUrl, fileName, cancellationToken);
                                if (!string.IsNullOrEmpty(localFilePath))
                                {
                                    adItem.DownloadUrl = localFilePath;
                                    adItem.LocalFilePath = localFilePath;
                                    _logger.LogInformation("✅ Video ad cached to disk: {FileName} -> {LocalPath}", fileName, localFilePath);
                                }
                                else
                                {
                                    _logger.LogWarning("⚠️ Failed to cache video, will use URL directly: {FileName}", fileName);
                                    adItem.DownloadUrl = fullUrl;
                                }
                            }

                            _adMediaItems.Add(adItem);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "❌ Failed to load individual ad from array");
                        }
                    }
                }

                // Fall back to the placeholder ad when no ads were loaded (empty API response,
                // all ads filtered out, or all downloads/decodes failed).
                if (_adMediaItems.Count == 0)
                {
                    var fallbackAd = LoadFallbackAdItem();
                    if (fallbackAd != null)
                    {
                        _adMediaItems.Add(fallbackAd);
                        _logger.LogInformation("🖼️ No ads available - using default placeholder ad");
                    }
                }

                _logger.LogInformation("✅ Successfully loaded {Count} advertisement(s)", _adMediaItems.Count);

                // Display first ad and start rotation
                if (_adMediaItems.Count > 0)
                {
                    var firstAd = _adMediaItems[0];
                    _logger.LogInformation("🎬 First ad details - FileName: {FileName}, MediaType: {MediaType}, HasImageSource: {HasImage}, DownloadUrl: {Url}",
                        firstAd.FileName, firstAd.MediaType, firstAd.ImageSource != null, firstAd.DownloadUrl);

                    // For images, update AdvertisementChanged immediately
                    if (firstAd.MediaType == "Image" && firstAd.ImageSource != null)
                    {
                        _currentAd = firstAd.ImageSource;
                        _currentAdBlurred = firstAd.BlurredBackground;
                        AdvertisementChanged?.Invoke(this, EventArgs.Empty);
                        _logger.LogInformation("📢 Raised AdvertisementChanged event for first image ad");
                    }
                    else if (firstAd.MediaType == "Video")
                    {
                        _logger.LogInformation("📹 First ad is a video - will be shown via AdRotationChanged event");
                    }

                    // Raise rotation event for first ad (handles both images and videos)
                    _logger.LogInformation("📢 Raising AdRotationChanged event for first ad - Subscribers: {Count}",
                        AdRotationChanged?.GetInvocationList().Length ?? 0);
                    AdRotationChanged?.Invoke(this, new AdRotationEventArgs(firstAd, 0, _adMediaItems.Count, false));

                    // Start rotation if multiple ads
                    if (_adMediaItems.Count > 1)
                    {
                        StartRotation();
                    }
                    else
                    {
                        _logger.LogWarning("⚠️ Only {Count} ad(s) loaded - rotation will NOT start", _adMediaItems.Count);
                    }
                }

                // Drop cached files that are no longer referenced by any ad/logo and
                // have not been used recently. Only on a successful refresh, so a
                // total API outage cannot wipe the offline fallback.
                if (adData != null)
                {
                    CleanupMediaCache();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Failed to refresh advertisement - Exception: {Message}", ex.Message);
            }
        }

        // Returns the local cache path once the media is cached on disk (adding it to
        // the persistent cache if it was not there yet), or null when the download
        // failed. Every call refreshes the file's last-use timestamp so the periodic
        // cleanup can tell active cached content apart from stale leftovers.
        private async Task<string?> GetOrDownloadToCacheAsync(string url, string fileName, CancellationToken cancellationToken)
        {
            // Write into a unique .part file and only promote it to the final name
            // once the whole response bytes are on disk.  A crash/kill mid-download
            // (e.g. during an in-app update) must never leave a truncated file under
            // the final name — that would be served from cache forever and break
            // playback of that ad until its filename changed.
            string? partPath = null;
            try
            {
                var localFilePath = GetCachePath(url, fileName);

                if (File.Exists(localFilePath))
                {
                    TouchCacheFile(localFilePath);
                    _logger.LogInformation("✅ Media cache hit: {FileName} - skipping download", fileName);
                    return localFilePath;
                }

                _logger.LogInformation("📥 Downloading media to cache: {FileName} from {Url}", fileName, url);

                Directory.CreateDirectory(_mediaCacheDirectory);

                partPath = $"{localFilePath}.{Guid.NewGuid():N}{PartialFileSuffix}";

                long size;
                using (var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                {
                    response.EnsureSuccessStatusCode();

                    await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
                    await using var target = new FileStream(partPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true);
                    await source.CopyToAsync(target, 81920, cancellationToken);
                    size = target.Length;
                }

                if (size == 0)
                {
                    _logger.LogWarning("⚠️ Downloaded media is empty: {FileName}", fileName);
                    TryDeleteCacheFile(partPath);
                    return null;
                }

                // Promote the complete file to its final name. A concurrent download
                // of the same ad may have won the race; in that case keep their file
                // and discard our identical copy.
                try
                {
                    File.Move(partPath, localFilePath, overwrite: false);
                }
                catch (IOException) when (File.Exists(localFilePath))
                {
                    TryDeleteCacheFile(partPath);
                }
                partPath = null;

                _logger.LogInformation("✅ Media cached: {FileName} ({Size} bytes) -> {LocalPath}", fileName, size, localFilePath);

                return localFilePath;
            }
            catch (Exception ex)
            {
                if (partPath != null)
                {
                    TryDeleteCacheFile(partPath);
                }

                _logger.LogError(ex, "❌ Failed to download media to cache: {FileName}", fileName);
                return null;
            }
        }

        // Returns the media bytes and the cache file they came from. The media is
        // first brought into the persistent cache, then read from disk.
        // bytes == null on a download or read failure (the ad is skipped; the next
        // refresh retries).
        private async Task<(byte[]? Bytes, string? LocalPath)> GetCachedMediaBytesAsync(string url, string fileName, CancellationToken cancellationToken)
        {
            var cachePath = await GetOrDownloadToCacheAsync(url, fileName, cancellationToken);
            if (cachePath == null)
            {
                return (null, null);
            }

            try
            {
                var bytes = await File.ReadAllBytesAsync(cachePath, cancellationToken);
                return (bytes, cachePath);
            }
            catch (Exception readEx)
            {
                _logger.LogWarning(readEx, "⚠️ Failed to read cached media, dropping it: {Path}", cachePath);
                TryDeleteCacheFile(cachePath);
                return (null, null);
            }
        }

        // --- Media cache helpers (ads + logo in the persistent MediaCache dir) ---

        // Cache path: the url hash prefix keeps the name unique when different
        // urls serve content under the same file name.
        private string GetCachePath(string url, string fileName)
        {
            var urlPath = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.PathAndQuery : url;
            var safeFileName = string.Join("_", fileName.Split(Path.GetInvalidFileNameChars()));
            var extension = Path.GetExtension(safeFileName);
            var stem = Path.GetFileNameWithoutExtension(safeFileName);
            if (stem.Length > MaxCacheStemLength)
            {
                stem = stem[..MaxCacheStemLength];
            }
            return Path.Combine(_mediaCacheDirectory, $"{GetUrlHash(urlPath)}_{stem}{extension}");
        }

        private static string GetUrlHash(string url)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(url));
            // Hex (0-9, A-F) never contains '_', so the hash prefix is unambiguous.
            return Convert.ToHexString(hash, 0, 8);
        }

        // Bump the mtime so the eviction pass only removes files that have been
        // unused for the whole retention window.
        private static void TouchCacheFile(string path)
        {
            try
            {
                File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
            }
            catch
            {
                // Best-effort only; a failed timestamp update just delays eviction.
            }
        }

        // Best-effort delete used for corrupt/unusable cache entries so the next
        // refresh re-downloads instead of serving the same broken file forever.
        private bool TryDeleteCacheFile(string? path)
        {
            if (string.IsNullOrEmpty(path))
                return false;

            try
            {
                File.Delete(path);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "⚠️ Failed to delete cached media: {File}", Path.GetFileName(path));
                return false;
            }
        }

        // Removes cached media that is no longer referenced by any ad/logo AND has
        // not been used within the retention window. Call only after a successful fetch.
        private void CleanupMediaCache()
        {
            try
            {
                if (!Directory.Exists(_mediaCacheDirectory))
                    return;

                // Everything referenced by the current state is always kept.
                var inUse = new HashSet<string>(
                    _adMediaItems.Where(ad => !string.IsNullOrEmpty(ad.LocalFilePath)).Select(ad => ad.LocalFilePath!),
                    StringComparer.OrdinalIgnoreCase);
                if (!string.IsNullOrEmpty(_logoCachePath))
                {
                    inUse.Add(_logoCachePath);
                }

                var now = DateTime.UtcNow;
                int deleted = 0;

                foreach (var filePath in Directory.GetFiles(_mediaCacheDirectory))
                {
                    if (inUse.Contains(filePath)) continue;

                    // Orphaned partial downloads are dropped after a day; everything
                    // else waits out the retention window before eviction.
                    var retention = filePath.EndsWith(PartialFileSuffix, StringComparison.OrdinalIgnoreCase)
                        ? TimeSpan.FromDays(1)
                        : CacheUnusedRetention;
                    if (now - File.GetLastWriteTimeUtc(filePath) < retention) continue;

                    // A file that cannot be deleted right now (still open in another
                    // run) stays for the next refresh — that is not a failure.
                    if (TryDeleteCacheFile(filePath))
                    {
                        deleted++;
                        _logger.LogDebug("🗑️ Evicted cached media: {File}", Path.GetFileName(filePath));
                    }
                }

                if (deleted > 0)
                {
                    _logger.LogInformation("🧹 Media cache cleanup: evicted {Count} unused file(s), {InUse} in use", deleted, inUse.Count);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Failed to clean up media cache directory");
            }
        }

        public async Task<BitmapImage> GetCurrentLogoAsync(CancellationToken cancellationToken = default)
        {
            _logger.LogDebug("📥 GetCurrentLogoAsync called - CurrentLogo is null: {IsNull}", _currentLogo == null);
            
            // Return cached logo if available
            if (_currentLogo != null)
            {
                _logger.LogInformation("✅ Returning cached logo from memory");
                return _currentLogo;
            }

            _logger.LogInformation("🌐 Fetching logo from API...");
            // Otherwise refresh - will use fallback if API fails
            await RefreshLogoAsync(cancellationToken);

            // If still no logo after refresh (API failed), load fallback
            if (_currentLogo == null)
            {
                _logger.LogInformation("🔄 API logo fetch failed, loading fallback logo...");
                _currentLogo = LoadFallbackLogo();
            }

            _logger.LogDebug("📤 GetCurrentLogoAsync returning - CurrentLogo is null: {IsNull}", _currentLogo == null);
            return _currentLogo!;
        }

        public async Task RefreshLogoAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.LogInformation("🔄 RefreshLogoAsync started");
                
                // Fetch logo from API
                var logoData = await _apiService.FetchLogoAsync(cancellationToken);

                if (logoData == null)
                {
                    _logger.LogWarning("⚠️ No logo data received from API - will use fallback");
                    _currentLogo = LoadFallbackLogo();
                    return;
                }

                _logger.LogInformation("📋 Logo data received: {Data}", logoData.ToString());

                var downloadUrl = logoData["downloadUrl"]?.ToString();
                if (string.IsNullOrEmpty(downloadUrl))
                {
                    _logger.LogWarning("⚠️ Logo data missing downloadUrl. Data structure: {Data} - will use fallback", logoData.ToString());
                    _currentLogo = LoadFallbackLogo();
                    return;
                }

                var imageUrl = _baseUrl + downloadUrl;

                _logger.LogInformation("🔗 Downloading logo from: {ImageUrl}", imageUrl);

                var logoFileName = logoData["fileName"]?.ToString() ?? "logo";
                var (imageBytes, localPath) = await GetCachedMediaBytesAsync(imageUrl, logoFileName, cancellationToken);

                if (imageBytes == null || imageBytes.Length == 0)
                {
                    _logger.LogWarning("⚠️ Downloaded logo image is empty - will use fallback");
                    _currentLogo = LoadFallbackLogo();
                    return;
                }

                _logger.LogInformation("✅ Downloaded logo image ({Size} bytes)", imageBytes.Length);
                _logger.LogInformation("🖼️ Loading image from bytes...");

                // Load image from bytes — logo renders small, 800px decode is plenty.
                var logoImage = LoadImageFromBytes(imageBytes, MaxLogoDecodePixelWidth);

                if (logoImage != null)
                {
                    _currentLogo = logoImage;
                    _logoCachePath = localPath;
                    _logger.LogInformation("✅ Logo loaded successfully - Image size: {Width}x{Height}",
                        _currentLogo.PixelWidth, _currentLogo.PixelHeight);

                    _logger.LogInformation("📢 Raising LogoChanged event - Subscribers: {Count}",
                        LogoChanged?.GetInvocationList().Length ?? 0);
                    LogoChanged?.Invoke(this, EventArgs.Empty);
                    _logger.LogInformation("✅ LogoChanged event raised successfully");
                }
                else
                {
                    _logger.LogWarning("❌ Failed to load logo image from bytes - will use fallback");
                    // Corrupt cache file — drop it so the next refresh re-downloads.
                    TryDeleteCacheFile(localPath);
                    _currentLogo = LoadFallbackLogo();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Failed to refresh logo - Exception: {Message} - will use fallback", ex.Message);
                _currentLogo = LoadFallbackLogo();
            }
        }

        private AdMediaItem? LoadFallbackAdItem()
        {
            if (_fallbackAdItem != null)
            {
                return _fallbackAdItem;
            }

            try
            {
                if (!File.Exists(_fallbackAdPath))
                {
                    _logger.LogWarning("⚠️ Default ad placeholder file not found at: {Path}", _fallbackAdPath);
                    return null;
                }

                var imageBytes = File.ReadAllBytes(_fallbackAdPath);
                var imageSource = LoadImageFromBytes(imageBytes, MaxAdDecodePixelWidth);

                if (imageSource == null)
                {
                    _logger.LogWarning("⚠️ Default ad placeholder could not be decoded from: {Path}", _fallbackAdPath);
                    return null;
                }

                _fallbackAdItem = new AdMediaItem
                {
                    FileName = Path.GetFileName(_fallbackAdPath),
                    MediaType = "Image",
                    ContentType = "image/png",
                    DownloadUrl = _fallbackAdPath,
                    ImageSource = imageSource,
                    BlurredBackground = CreateBlurredBackground(imageBytes)
                };

                return _fallbackAdItem;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Failed to load default ad placeholder from: {Path}", _fallbackAdPath);
                return null;
            }
        }

        private BitmapImage? LoadFallbackLogo()
        {
            try
            {
                _logger.LogInformation("📂 Loading fallback logo from: {Path}", _fallbackLogoPath);

                if (!File.Exists(_fallbackLogoPath))
                {
                    _logger.LogWarning("⚠️ Fallback logo file not found at: {Path}", _fallbackLogoPath);
                    return null;
                }

                // Check if it's an SVG file
                var extension = Path.GetExtension(_fallbackLogoPath).ToLowerInvariant();
                if (extension == ".svg")
                {
                    _logger.LogInformation("🎨 Fallback logo is SVG format");
                    var svgBytes = File.ReadAllBytes(_fallbackLogoPath);
                    var svgImage = LoadSvgFromBytes(svgBytes);
                    if (svgImage != null)
                    {
                        _logger.LogInformation("✅ Fallback SVG logo loaded successfully - Size: {Width}x{Height}",
                            svgImage.PixelWidth, svgImage.PixelHeight);
                        _currentLogo = svgImage;
                        LogoChanged?.Invoke(this, EventArgs.Empty);
                        return svgImage;
                    }
                }

                // Load PNG/other formats
                var imageBytes = File.ReadAllBytes(_fallbackLogoPath);
                var logoImage = LoadImageFromBytes(imageBytes, MaxLogoDecodePixelWidth); // Use byte loading for consistency

                if (logoImage == null)
                {
                    _logger.LogWarning("⚠️ Fallback logo could not be decoded from: {Path}", _fallbackLogoPath);
                    return null;
                }

                _logger.LogInformation("✅ Fallback logo loaded successfully - Size: {Width}x{Height}",
                    logoImage.PixelWidth, logoImage.PixelHeight);

                _currentLogo = logoImage;
                LogoChanged?.Invoke(this, EventArgs.Empty);

                return logoImage;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Failed to load fallback logo from: {Path}", _fallbackLogoPath);
                return null;
            }
        }

        private BitmapImage? LoadImageFromBytes(byte[] imageBytes,
            int? maxDecodePixelWidth = null)
        {
            try
            {
                _logger.LogDebug("🔧 LoadImageFromBytes started - Bytes length: {Length}", imageBytes.Length);

                // Check if it's SVG
                if (IsSvgContent(imageBytes))
                {
                    _logger.LogDebug("🎨 Detected SVG content - rendering to bitmap");
                    return LoadSvgFromBytes(imageBytes);
                }

                var imageStream = new MemoryStream(imageBytes);
                try
                {
                    imageStream.Position = 0;
                    var image = new BitmapImage();
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = imageStream;

                    // Downscale the decode to the caller's cap (WPF derives the source
                    // height proportionally).  Header-only pixel probe via SKBitmap.DecodeBounds
                    // keeps this cheap and format-agnostic; images already inside the cap
                    // decode at full size untouched.
                    if (maxDecodePixelWidth is { } maxWidth &&
                        SKBitmap.DecodeBounds(imageBytes).Width > maxWidth)
                    {
                        image.DecodePixelWidth = maxWidth;
                    }

                    image.EndInit();
                    image.Freeze();
                    _logger.LogDebug("✅ Image loaded from bytes - Size: {Width}x{Height}",
                        image.PixelWidth, image.PixelHeight);
                    return image;
                }
                finally
                {
                    imageStream.Dispose();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Failed to load image from bytes - Exception: {Message}", ex.Message);
            }

            return null;
        }

        private bool IsSvgContent(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 5)
                return false;

            // PNG signature: 0x89 0x50 0x4E 0x47 0x0D 0x0A 0x1A 0x0A
            if (bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47)
                return false;

            // JPEG signature: 0xFF 0xD8
            if (bytes[0] == 0xFF && bytes[1] == 0xD8)
                return false;

            // GIF signature: "GIF"
            if (bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46)
                return false;

            // BMP signature: "BM"
            if (bytes[0] == 0x42 && bytes[1] == 0x4D)
                return false;

            // Check for WEBP: "RIFF" + 4 bytes + "WEBP" at offset 8
            if (bytes.Length >= 12 &&
                bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46 &&
                bytes[8] == 0x57 && bytes[9] == 0x45 && bytes[10] == 0x42 && bytes[11] == 0x50)
                return false;
            
            // Check for SVG: look for XML declaration or <svg tag in first 1000 bytes
            try
            {
                var sampleSize = Math.Min(1000, bytes.Length);
                var sampleText = Encoding.UTF8.GetString(bytes, 0, sampleSize).ToLowerInvariant();
                return sampleText.Contains("<svg") || (sampleText.Contains("<?xml") && sampleText.Contains("svg"));
            }
            catch
            {
                // If we can't decode as text, it's probably binary (image)
                return false;
            }
        }

        private BitmapImage? LoadSvgFromBytes(byte[] svgBytes)
        {
            try
            {
                _logger.LogInformation("🎨 Loading SVG from bytes - Size: {Size} bytes", svgBytes.Length);

                // Load SVG from bytes using MemoryStream to avoid locking
                using var svgStream = new MemoryStream(svgBytes);
                var svg = new SKSvg();
                svg.Load(svgStream);

                if (svg.Picture == null)
                {
                    _logger.LogWarning("⚠️ SVG picture is null after loading");
                    return null;
                }

                // Get SVG dimensions from the picture bounds
                var cullRect = svg.Picture.CullRect;
                var svgWidth = cullRect.Width > 0 ? (int)cullRect.Width : MaxLogoDecodePixelWidth;
                var svgHeight = cullRect.Height > 0 ? (int)cullRect.Height : 600;

                // Limit max dimensions for performance (2048x2048 max)
                if (svgWidth > 2048 || svgHeight > 2048)
                {
                    var limitScale = Math.Min(2048f / svgWidth, 2048f / svgHeight);
                    svgWidth = (int)(svgWidth * limitScale);
                    svgHeight = (int)(svgHeight * limitScale);
                    _logger.LogInformation("📏 Scaled SVG to fit max dimension: {Width}x{Height}", svgWidth, svgHeight);
                }

                // Create surface with SVG dimensions
                var info = new SKImageInfo(svgWidth, svgHeight, SKColorType.Rgba8888, SKAlphaType.Premul);
                using var surface = SKSurface.Create(info);
                var canvas = surface.Canvas;

                // Render SVG to canvas
                canvas.Clear(SKColors.Transparent);

                // Scale to fit if needed
                var scaleX = svgWidth / cullRect.Width;
                var scaleY = svgHeight / cullRect.Height;
                var scale = Math.Min(scaleX, scaleY);

                canvas.Translate((svgWidth - cullRect.Width * scale) / 2, (svgHeight - cullRect.Height * scale) / 2);
                canvas.Scale(scale);
                canvas.DrawPicture(svg.Picture);
                canvas.Flush();

                // Convert SKImage to BitmapImage (encoded as PNG)
                using var skImage = surface.Snapshot();
                using var skData = skImage.Encode(SKEncodedImageFormat.Png, 100);

                using var bitmapStream = new MemoryStream();
                skData.SaveTo(bitmapStream);
                bitmapStream.Position = 0;

                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.StreamSource = bitmapStream;
                bitmapImage.EndInit();
                bitmapImage.Freeze();

                _logger.LogInformation("✅ SVG rendered successfully - Size: {Width}x{Height}", svgWidth, svgHeight);
                return bitmapImage;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Failed to load SVG from bytes");
                return null;
            }
        }

        public void Dispose()
        {
            if (_appSettingsService != null)
            {
                _appSettingsService.SettingsUpdated -= OnSettingsUpdated;
            }

            StopRotation();
            _rotationTimer = null;

            // Intentionally NOT deleting _mediaCacheDirectory: it is the persistent
            // media cache that lets the next launch skip the re-download.
            _logger.LogInformation("🛑 AdvertisementService disposing - media cache kept for next start");
        }

        private BitmapImage? CreateBlurredBackground(byte[] imageBytes)
        {
            try
            {
                _logger.LogDebug("🎨 Creating blurred background - Input size: {Size} bytes", imageBytes.Length);

                using var codec = SKCodec.Create(SKData.CreateCopy(imageBytes));
                if (codec == null || codec.Info.Width <= 0 || codec.Info.Height <= 0)
                {
                    _logger.LogWarning("⚠️ Could not decode image for blurred background");
                    return null;
                }

                // Decode pre-downscaled so a full-size bitmap is never decoded
                // only to be thrown away.
                var scale = Math.Min(1f, BlurredBackgroundWidth / (float)codec.Info.Width);
                var scaledSize = codec.GetScaledDimensions(scale);
                using var originalBitmap = SKBitmap.Decode(codec, new SKImageInfo(scaledSize.Width, scaledSize.Height));
                if (originalBitmap == null)
                {
                    _logger.LogWarning("⚠️ Could not decode scaled image for blurred background");
                    return null;
                }

                // Cap the backdrop width; the blur runs on the small backdrop.
                var backdropWidth = Math.Min(BlurredBackgroundWidth, originalBitmap.Width);
                var backdropHeight = Math.Max(1, (int)Math.Round(backdropWidth * (double)originalBitmap.Height / originalBitmap.Width));

                using var surface = SKSurface.Create(new SKImageInfo(backdropWidth, backdropHeight, SKColorType.Bgra8888, SKAlphaType.Premul));
                var canvas = surface.Canvas;

                // Fill canvas with black first (letterbox areas).
                canvas.Clear(SKColors.Black);

                // Apply the blur (via ImageFilter) + brightness reduction (via ColorFilter
                // matrix) while drawing the bitmap.
                using var paint = new SKPaint
                {
                    ImageFilter = SKImageFilter.CreateBlur(BlurredBackgroundSigma, BlurredBackgroundSigma, SKShaderTileMode.Clamp),
                    ColorFilter = SKColorFilter.CreateColorMatrix(new float[]
                    {
                        0.6f, 0,    0,    0, 0,  // Red   - 60% brightness (darker)
                        0,    0.6f, 0,    0, 0,  // Green - 60% brightness (darker)
                        0,    0,    0.6f, 0, 0,  // Blue  - 60% brightness (darker)
                        0,    0,    0,    1, 0   // Alpha
                    })
                };

                canvas.DrawBitmap(originalBitmap, SKRect.Create(backdropWidth, backdropHeight), paint);
                canvas.Flush();

                // Convert SKImage to BitmapImage
                using var skImage = surface.Snapshot();
                using var skData = skImage.Encode(SKEncodedImageFormat.Png, 90);
                // Wrap in another using so the stream is disposed after BitmapImage has consumed it.
                using var bitmapStream = new MemoryStream();
                skData.SaveTo(bitmapStream);
                bitmapStream.Position = 0;

                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.StreamSource = bitmapStream;
                bitmapImage.EndInit();
                bitmapImage.Freeze();

                _logger.LogDebug("✅ Blurred background created - Size: {Width}x{Height}", bitmapImage.PixelWidth, bitmapImage.PixelHeight);
                return bitmapImage;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Failed to create blurred background");
                return null;
            }
        }

        /// <summary>
        /// Detects the actual media type based on file extension and content type.
        /// Returns the detected type, which may differ from the API-reported type if there's a mismatch.
        /// </summary>
        private string DetectMediaType(string fileName, string contentType, string apiMediaType)
        {
            var extension = Path.GetExtension(fileName).ToLowerInvariant();

            // Video extensions
            var videoExtensions = new[] { ".mp4", ".avi", ".mov", ".wmv", ".flv", ".mkv", ".webm" };
            var imageExtensions = new[] { ".jpg", ".jpeg", ".png", ".bmp", ".webp", ".svg", ".gif" };

            // Check by content type
            var isVideoContentType = contentType.StartsWith("video/", StringComparison.OrdinalIgnoreCase);
            var isImageContentType = contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ||
                                     contentType.Equals("image/svg+xml", StringComparison.OrdinalIgnoreCase);

            // Check by extension
            var isVideoExtension = videoExtensions.Contains(extension);
            var isImageExtension = imageExtensions.Contains(extension);

            // Determine actual type (prioritize file extension over content type)
            if (isVideoExtension)
            {
                if (apiMediaType != "Video")
                {
                    _logger.LogWarning("⚠️ API returned mediaType='{ApiType}' but file '{FileName}' has video extension. Correcting to Video.",
                        apiMediaType, fileName);
                }
                return "Video";
            }

            if (isImageExtension)
            {
                // GIF files are treated as Images (WPF's MediaElement doesn't animate GIFs).
                if (extension == ".gif")
                {
                    _logger.LogInformation("🖼️ Detected GIF file - treating as Image (WPF MediaElement doesn't animate GIFs): {FileName}", fileName);
                }
                else if (apiMediaType != "Image")
                {
                    _logger.LogWarning("⚠️ API returned mediaType='{ApiType}' but file '{FileName}' has image extension. Correcting to Image.",
                        apiMediaType, fileName);
                }
                return "Image";
            }

            if (isVideoContentType)
            {
                _logger.LogInformation("📹 Detected video from contentType: {ContentType}", contentType);
                return "Video";
            }

            if (isImageContentType)
            {
                _logger.LogInformation("🖼️ Detected image from contentType: {ContentType}", contentType);
                return "Image";
            }

            // Fallback to API-reported type
            _logger.LogDebug("Using API mediaType: {MediaType} for {FileName}", apiMediaType, fileName);
            return apiMediaType;
        }
    }
}
