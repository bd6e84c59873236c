using System;
using System.Windows;
using WpfLockscreen.ViewModels;

namespace WpfLockscreen.Views;

/// <summary>
/// The full-screen thank-you window after a session. A code from CodeInputDialog goes to both
/// code commands (pause and settings; each acts only on its own code). Closes when its view model
/// asks and disposes the view model when closed.
/// </summary>
public partial class ThanksWindow : Window
{
    private readonly ThanksWindowViewModel _viewModel;

    public ThanksWindow(ThanksWindowViewModel viewModel)
    {
        InitializeComponent();

        _viewModel = viewModel;
        DataContext = viewModel;

        _viewModel.WindowCloseRequested += OnWindowCloseRequested;
        Closed += OnClosed;
    }

    private void CodeButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new CodeInputDialog { Owner = this };
        if (dialog.ShowDialog() != true || string.IsNullOrEmpty(dialog.Code))
        {
            return;
        }

        _viewModel.HandlePauseApplicationCommand.Execute(dialog.Code);
        _viewModel.HandleShowSettingsCommand.Execute(dialog.Code);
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
