/*
 * Shows a window bound to a view model that counts down from 60 seconds and then closes itself,
 * writing the seconds left into a text element. The countdown starts once the window has loaded.
 * While the view model reports validating, the countdown stops and its text is cleared. When
 * validating ends, the countdown restarts from the full count. Closing the window stops the timer
 * and detaches every handler, while the exit button shuts down the whole application.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using WpfLockscreen.ViewModels;

namespace WpfLockscreen.Views;

public partial class LicenseErrorWindow : Window
{
    private const int AutoCloseSeconds = 60;

    private readonly LicenseErrorWindowViewModel _viewModel;
    private readonly DispatcherTimer _autoCloseTimer;
    /// <summary>
    /// Starts at the full count, so the text shown on load reads 60.
    /// </summary>
    private int _secondsRemaining = AutoCloseSeconds;

    public LicenseErrorWindow(LicenseErrorWindowViewModel viewModel)
    {
        InitializeComponent();

        _viewModel = viewModel;
        DataContext = viewModel;
        _autoCloseTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _autoCloseTimer.Tick += OnAutoCloseTick;

        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        UpdateCountdownText();
        _autoCloseTimer.Start();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        _autoCloseTimer.Stop();
        _autoCloseTimer.Tick -= OnAutoCloseTick;
        // Detaching here stops the view model from keeping a reference to this closed window.
        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        Loaded -= OnLoaded;
        Closed -= OnClosed;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(LicenseErrorWindowViewModel.IsValidating))
        {
            return;
        }

        if (_viewModel.IsValidating)
        {
            _autoCloseTimer.Stop();
            CountdownText.Text = string.Empty;
            return;
        }

        // Resets instead of resuming, so each end of validation gives a fresh 60 seconds.
        _secondsRemaining = AutoCloseSeconds;
        UpdateCountdownText();
        _autoCloseTimer.Start();
    }

    private void OnAutoCloseTick(object? sender, EventArgs e)
    {
        // The decrement comes before the check, so the text runs from 59 down to 1 and the window
        // closes on the 60th tick.
        _secondsRemaining--;

        if (_secondsRemaining <= 0)
        {
            _autoCloseTimer.Stop();
            Close();
            return;
        }

        UpdateCountdownText();
    }

    private void UpdateCountdownText()
    {
        // Uses the built-in template when the resource is missing, is not a string, or is blank;
        // the seconds fill {0}.
        if (TryFindResource("LicenseAutoCloseCountdown") is not string countdownTemplate
            || string.IsNullOrWhiteSpace(countdownTemplate))
        {
            countdownTemplate = "Closing automatically in {0}s";
        }

        CountdownText.Text = string.Format(countdownTemplate, _secondsRemaining);
    }

    private void ExitButton_Click(object sender, RoutedEventArgs e)
    {
        Application.Current.Shutdown();
    }
}
