/*
 * Backs the license error window, showing an error message and the configured simulator ID and
 * offering a retry. Retry shows a progress message, sets IsValidating, awaits the license check
 * and clears the flag. It then raises LicenseRetryCompleted with the result, replacing the message
 * on failure. If the check throws, the flag is still cleared, but the exception propagates and no
 * event is raised.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Configuration;
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using WpfLockscreen.Services.Interfaces;

namespace WpfLockscreen.ViewModels;

public partial class LicenseErrorWindowViewModel : ObservableObject
{
    private readonly ILicenseService _licenseService;
    private readonly IConfiguration _configuration;

    [ObservableProperty]
    private string errorMessage = "Invalid or expired license";

    [ObservableProperty]
    private string simulatorId = string.Empty;

    [ObservableProperty]
    private bool isValidating = false;

    public ICommand RetryCommand { get; }

    public LicenseErrorWindowViewModel(ILicenseService licenseService, IConfiguration configuration)
    {
        _licenseService = licenseService;
        _configuration = configuration;
        
        // Get simulator ID from configuration
        SimulatorId = _configuration["SimulatorId"] ?? "Not configured";
        
        RetryCommand = new AsyncRelayCommand(RetryLicenseValidationAsync);
    }

    public void SetErrorMessage(string message)
    {
        ErrorMessage = message;
    }

    private async Task RetryLicenseValidationAsync()
    {
        ErrorMessage = "Validating license...";
        IsValidating = true;

        bool isValid;
        try
        {
            // Re-validate license directly
            isValid = await _licenseService.CheckLicenseAsync();
        }
        finally
        {
            // Cleared here before the result is handled, even when the check throws.
            IsValidating = false;
        }

        if (isValid)
        {
            // License is now valid, signal success to close window
            LicenseRetryCompleted?.Invoke(this, true);
        }
        else
        {
            ErrorMessage = "License validation failed. Please check your license key.";
            // False is still reported so that listeners learn the retry ended without success.
            LicenseRetryCompleted?.Invoke(this, false);
        }
    }

    /// <summary>
    /// Event raised when license validation retry completes
    /// </summary>
    public event EventHandler<bool>? LicenseRetryCompleted;
}
