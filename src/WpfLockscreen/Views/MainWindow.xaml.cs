using System;
using System.Windows;
using System.Windows.Input;
using WpfLockscreen.Services;
using WpfLockscreen.Services.Interfaces;
using WpfLockscreen.ViewModels;

namespace WpfLockscreen.Views;

/// <summary>
/// The full-screen lock window. Image ads come through the view model; video ads are played here,
/// and the rotation, which waits before a video, moves on when the video ends. The view reaches
/// its MainWindowViewModel only through bindings (PauseCommand through the code button's Tag).
/// </summary>
public partial class MainWindow : Window
{
    private readonly IAdvertisementService _advertisementService;
    private readonly IDialogService _dialogService;

    /// <summary>
    /// True while a dialog needs the screen: the window then does not take the topmost place back.
    /// </summary>
    public bool IsTopmostEnforcementSuspended { get; set; }

    public MainWindow(MainWindowViewModel viewModel, IAdvertisementService advertisementService, IDialogService dialogService)
    {
        InitializeComponent();

        DataContext = viewModel;

        _advertisementService = advertisementService;
        _dialogService = dialogService;

        _advertisementService.AdRotationChanged += OnAdRotationChanged;
        Loaded += (_, _) => ShowAd(_advertisementService.GetCurrentAdItem());
        Deactivated += (_, _) =>
        {
            if (!IsTopmostEnforcementSuspended)
            {
                Topmost = true;
            }
        };
        Closed += (_, _) => _advertisementService.AdRotationChanged -= OnAdRotationChanged;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        var screen = System.Windows.Forms.Screen.PrimaryScreen;
        if (screen != null)
        {
            ScreenGeometry.PlaceOnScreen(this, screen);
        }
        WindowState = WindowState.Maximized;
    }

    private async void CodeButton_Click(object sender, RoutedEventArgs e)
    {
        var pauseCommand = (sender as FrameworkElement)?.Tag as ICommand;
        var code = await _dialogService.ShowCodeInputDialogAsync();
        if (!string.IsNullOrEmpty(code) && pauseCommand?.CanExecute(code) == true)
        {
            pauseCommand.Execute(code);
        }
    }

    private void OnAdRotationChanged(object? sender, AdRotationEventArgs e)
    {
        Dispatcher.InvokeAsync(() => ShowAd(e.CurrentAd));
    }

    private void ShowAd(AdMediaItem? ad)
    {
        if (ad?.MediaType != "Video")
        {
            StopVideo();
            return;
        }

        var source = ad.LocalFilePath ?? ad.DownloadUrl;
        if (!Uri.TryCreate(source, UriKind.Absolute, out var uri))
        {
            StopVideo();
            _advertisementService.AdvanceToNextAd();
            return;
        }

        VideoPlayer.Source = uri;
        VideoPlayer.Visibility = Visibility.Visible;
        VideoPlayer.Position = TimeSpan.Zero;
        VideoPlayer.Play();
    }

    private void StopVideo()
    {
        VideoPlayer.Stop();
        VideoPlayer.Source = null;
        VideoPlayer.Visibility = Visibility.Collapsed;
    }

    private void VideoPlayer_MediaEnded(object sender, RoutedEventArgs e)
    {
        StopVideo();
        _advertisementService.AdvanceToNextAd();
    }

    private void VideoPlayer_MediaFailed(object? sender, ExceptionRoutedEventArgs e)
    {
        StopVideo();
        _advertisementService.AdvanceToNextAd();
    }
}
