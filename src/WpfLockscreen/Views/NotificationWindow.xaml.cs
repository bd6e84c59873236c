/*
 * Shows a notification window bound to its view model and carries out the view model's requests.
 * The constructor wires the view model's events: a close request closes the window, a shutdown
 * request launches shutdown.exe with a countdown, and a media request downloads an image and
 * passes it back through SetMediaImage. CanClose from the view model gates every close, because
 * the Closing handler vetoes it and image clicks check it too. The window is centred horizontally
 * in the work area, 50 pixels below its top, and is centred again once an image arrives.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using WpfLockscreen.Services.Interfaces;
using WpfLockscreen.ViewModels;

namespace WpfLockscreen.Views;

public partial class NotificationWindow : Window
{
    private readonly ILogger<NotificationWindow> _logger;
    private readonly IApiService _apiService;
    private readonly NotificationWindowViewModel _viewModel;

    public NotificationWindow(
   NotificationWindowViewModel viewModel,
   ILogger<NotificationWindow> logger,
   IApiService apiService)
    {
        _logger = logger;
        _apiService = apiService;
        _viewModel = viewModel;

        InitializeComponent();
        DataContext = viewModel;

        _logger.LogDebug("Subscribing to ViewModel events...");

        viewModel.WindowCloseRequested += (s, e) =>
        {
            // Close raises Closing, so this request is still cancelled while CanClose is false.
            Close();
        };

        // Wire up shutdown handler
        viewModel.ShutdownRequested += OnShutdownRequested;

        // Subscribe to media load requests
        viewModel.MediaLoadRequested += OnMediaLoadRequested;

        _logger.LogDebug("Event subscriptions complete");

        // Cancelling here covers every close path, including the user's and the view model's own
        // requests.
        this.Closing += (s, e) =>
        {
            if (!viewModel.CanClose)
            {
                e.Cancel = true;
            }
        };
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        var workingArea = SystemParameters.WorkArea;
        // Centres within the work area, not the full screen; e.g. a work area 1920 wide at left 0
        // and a window 400 wide give Left = (1920 − 400) / 2 + 0 = 760.
        this.Left = ((workingArea.Width - this.ActualWidth) / 2) + workingArea.Left;
        this.Top = workingArea.Top + 50;
        this.UpdateLayout();
    }

    private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _logger.LogDebug("Image clicked - dismissing notification");
        // Only close if client dismissal is allowed
        if (_viewModel.CanClose)
        {
            this.Close();
        }
    }

    /// <summary>
    /// As an async void event handler, this method must catch its own exceptions; the outer catch
    /// handles any failure not caught further in.
    /// </summary>
    private async void OnMediaLoadRequested(object? sender, string mediaUrl)
    {
        try
        {
            _logger.LogInformation("Loading media from: {MediaUrl}", mediaUrl);

            var fullUrl = mediaUrl;
            // Relative paths are joined to the API base URL with exactly one slash, whether or not
            // the base ends or the path starts with one.
            if (!mediaUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !mediaUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // Use the API service's base URL
                var baseUrl = _apiService.GetBaseUrl().TrimEnd('/');
                fullUrl = $"{baseUrl}/{mediaUrl.TrimStart('/')}";
            }

            _logger.LogInformation("Full media URL: {FullUrl}", fullUrl);

            byte[] imageBytes;

            try
            {
                var httpClient = _apiService.GetAuthenticatedHttpClient();
                imageBytes = await httpClient.GetByteArrayAsync(fullUrl);
                _logger.LogInformation("Downloaded {Size} bytes of media", imageBytes.Length);
            }
            catch (HttpRequestException httpEx)
            {
                _logger.LogError(httpEx, "HTTP error downloading media: {Message}", httpEx.Message);
                return;
            }

            // The bitmap is built and assigned on the window's dispatcher thread, where the view
            // model and layout are updated.
            await Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    var bitmap = new BitmapImage();

                    using (var stream = new System.IO.MemoryStream(imageBytes))
                    {
                        bitmap.BeginInit();
                        // OnLoad reads the whole stream at EndInit, so the MemoryStream can be
                        // disposed straight afterwards; Freeze makes the bitmap read-only and
                        // usable across threads.
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.StreamSource = stream;
                        bitmap.EndInit();
                        bitmap.Freeze();
                    }

                    _logger.LogInformation("Media image created - Size: {Width}x{Height}",
                        bitmap.PixelWidth, bitmap.PixelHeight);

                    _viewModel.SetMediaImage(bitmap);
                    // Layout is refreshed first so ActualWidth reflects the new image before Left
                    // is recomputed; Top is left unchanged.
                    UpdateLayout();

                    var workingArea = SystemParameters.WorkArea;
                    this.Left = ((workingArea.Width - this.ActualWidth) / 2) + workingArea.Left;

                    _logger.LogInformation("Media image set and window repositioned");
                }
                catch (Exception innerEx)
                {
                    _logger.LogError(innerEx, "Failed to create BitmapImage from downloaded bytes");
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load media from {MediaUrl}", mediaUrl);
        }
    }

    private void OnShutdownRequested(object? sender, int countdownSeconds)
    {
        try
        {
            // /s shuts down, /t delays by the given seconds, and /c sets the message shown to the
            // user.
            var arguments = $"/s /t {countdownSeconds} /c \"Facility closing - system shutdown\"";
            // Disposing only releases the process handle; the code does not wait for shutdown.exe
            // to finish.
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "shutdown.exe",
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true
            });
        }
        catch (Exception ex)
        {
            // A failure to launch the process is reported to the user in a message box rather than
            // logged.
            MessageBox.Show($"Failed to execute shutdown: {ex.Message}", "Shutdown Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
