/*
 * Collects the login password for the view model and ends the modal dialog with a true result when
 * the view model raises SetupCompleted.
 */
using System;
using System.Windows;
using WpfLockscreen.ViewModels;

namespace WpfLockscreen.Views;

/// <summary>
/// First-run login. Shown modally; its result is true once setup has completed.
/// </summary>
public partial class FirstRunWindow : Window
{
    private readonly FirstRunWindowViewModel _viewModel;

    public FirstRunWindow(FirstRunWindowViewModel viewModel)
    {
        InitializeComponent();

        _viewModel = viewModel;
        DataContext = viewModel;

        _viewModel.SetupCompleted += OnSetupCompleted;
        // Unsubscribing on close stops the view model's event from keeping this window alive.
        Closed += (_, _) => _viewModel.SetupCompleted -= OnSetupCompleted;
    }

    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        _viewModel.SetPassword(PasswordBox.Password);
    }

    private void OnSetupCompleted(object? sender, EventArgs e)
    {
        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }
}
