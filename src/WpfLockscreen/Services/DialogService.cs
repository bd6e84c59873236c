using System.Windows;
using WpfLockscreen.Services.Interfaces;
using WpfLockscreen.Views;

namespace WpfLockscreen.Services;

/// <summary>
/// Service for managing dialog windows
/// </summary>
public class DialogService : IDialogService
{
    /// <summary>
    /// Shows the settings dialog and returns the result
    /// </summary>
    /// <returns>True if settings were saved, false if cancelled</returns>
    public async Task<bool> ShowSettingsDialogAsync()
    {
        return await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var settingsUpdater = new SetingsUpdater();
            var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();

            if (mainWindow != null)
            {
                settingsUpdater.Owner = mainWindow;
                // Suspend topmost enforcement while the settings dialog is open
                mainWindow.IsTopmostEnforcementSuspended = true;
                mainWindow.Topmost = false;
            }

            var result = settingsUpdater.ShowDialog();

            if (mainWindow != null)
            {
                mainWindow.IsTopmostEnforcementSuspended = false;
                mainWindow.Topmost = true;
                mainWindow.Activate();
            }

            return result == true;
        });
    }

    /// <summary>
    /// Shows the code input dialog and returns the result
    /// </summary>
    /// <returns>The entered code if successful, null if cancelled</returns>
    public async Task<string?> ShowCodeInputDialogAsync()
    {
        return await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();

            var codeDialog = new CodeInputDialog();

            if (mainWindow != null)
            {
                codeDialog.Owner = mainWindow;
            }

            var result = codeDialog.ShowDialog();

            // Restore MainWindow's topmost so the lock screen goes back to
            // being the overlay when this dismisses.
            if (mainWindow != null)
            {
                mainWindow.Topmost = true;
                mainWindow.Activate();
            }

            if (result == true)
            {
                return codeDialog.Code;
            }

            return null;
        });
    }

    /// <summary>
    /// Shows an error message dialog
    /// </summary>
    /// <param name="message">The error message to display</param>
    /// <param name="title">Optional title for the dialog</param>
    public async Task ShowErrorAsync(string message, string title = "Error")
    {
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
        });
    }

    /// <summary>
    /// Shows an informational message dialog
    /// </summary>
    /// <param name="message">The message to display</param>
    /// <param name="title">Optional title for the dialog</param>
    public async Task ShowInformationAsync(string message, string title = "Information")
    {
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
        });
    }
}
