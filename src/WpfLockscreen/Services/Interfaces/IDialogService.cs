namespace WpfLockscreen.Services.Interfaces;

public interface IDialogService
{
    /// <summary>
    /// Opens the download-settings window.
    /// Returns true if the user triggered a settings update; false if cancelled.
    /// </summary>
    System.Threading.Tasks.Task<bool> ShowSettingsDialogAsync();

    /// <summary>
    /// Opens the pause-code window and returns the entered code, not the
    /// result of validating it. Cancellation returns null.
    /// </summary>
    System.Threading.Tasks.Task<string?> ShowCodeInputDialogAsync();

    /// <summary>Shows an error message.</summary>
    System.Threading.Tasks.Task ShowErrorAsync(string message, string title = "Error");

    /// <summary>Shows an information message.</summary>
    System.Threading.Tasks.Task ShowInformationAsync(string message, string title = "Information");
}
