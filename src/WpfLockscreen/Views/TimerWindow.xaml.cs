using System;
using System.Windows;
using WpfLockscreen.ViewModels;

namespace WpfLockscreen.Views;

/// <summary>
/// The countdown shown in the top right corner while a booking ends. Closes when its view model
/// asks and disposes the view model when closed.
/// </summary>
public partial class TimerWindow : Window
{
    private readonly TimerWindowViewModel _viewModel;

    public TimerWindow(TimerWindowViewModel viewModel)
    {
        InitializeComponent();

        _viewModel = viewModel;
        DataContext = viewModel;

        _viewModel.WindowCloseRequested += OnWindowCloseRequested;
        Loaded += (_, _) => PlaceInCorner();
        SizeChanged += (_, _) => PlaceInCorner();
        Closed += OnClosed;
    }

    private void PlaceInCorner()
    {
        var workArea = SystemParameters.WorkArea;
        Left = workArea.Right - ActualWidth;
        Top = workArea.Top;
    }

    private void OnWindowCloseRequested(object? sender, EventArgs e)
    {
        Close();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        _viewModel.WindowCloseRequested -= OnWindowCloseRequested;
        _viewModel.Dispose();
    }
}
