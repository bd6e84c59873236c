/*
 * Runs the first-run sign-in form. The login command checks that both fields are filled, disables
 * login and asks the API service to sign in. On success it writes the email and a DPAPI-encrypted
 * password into the user JSON config, opens simulator selection through the window manager and
 * raises SetupCompleted. When the stored email differs (ignoring case) from the new one, the saved
 * simulator and facility IDs are removed and the local bookings caches are reset. Status text,
 * colour and visibility are always set together by ShowStatus, and editing the email hides the
 * status.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using WpfLockscreen.Configuration;
using WpfLockscreen.Services.Interfaces;

namespace WpfLockscreen.ViewModels;

public partial class FirstRunWindowViewModel : ObservableObject
{
    private readonly IApiService _apiService;
    private readonly IConfiguration _configuration;
    private readonly IWindowManager _windowManager;
    private readonly ILogger<FirstRunWindowViewModel> _logger;
    private readonly AppPaths _appPaths;

    [ObservableProperty]
    private string email = string.Empty;

    [ObservableProperty]
    private string password = string.Empty;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    [ObservableProperty]
    private string statusColor = "#666666";

    [ObservableProperty]
    private bool isStatusVisible = false;

    /// <summary>
    /// Cleared while a login attempt runs and restored in the finally block of LoginAsync.
    /// </summary>
    [ObservableProperty]
    private bool isLoginEnabled = true;

    public FirstRunWindowViewModel(
        IApiService apiService,
        IConfiguration configuration,
        IWindowManager windowManager,
        ILogger<FirstRunWindowViewModel> logger,
        AppPaths appPaths)
    {
        _apiService = apiService;
        _configuration = configuration;
        _windowManager = windowManager;
        _logger = logger;
        _appPaths = appPaths;
    }

    /// <summary>
    /// The toolkit generates a LoginCommand property from this method, dropping the Async suffix.
    /// </summary>
    [RelayCommand]
    private async Task LoginAsync()
    {
        // Whitespace-only input counts as empty. IsLoginEnabled has not been touched yet, so
        // returning here needs no restore.
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Password))
        {
            ShowStatus("Please enter both email and password.", "#DC2626");
            return;
        }

        IsLoginEnabled = false;
        ShowStatus("Validating credentials...", "#2563EB");

        try
        {
            // A false result means the credentials were rejected. Thrown errors go to the catch
            // block instead.
            var success = await _apiService.LoginAsync(Email, Password);
            
            // The save runs before the success message. A save failure rethrows and lands in the
            // catch block, which shows the connection error even though the API accepted the
            // login.
            if (success)
            {
                // Save credentials permanently to configuration file
                await SaveCredentialsPermanentlyAsync(Email, Password);
                
                ShowStatus("Login successful! Launching simulator selection...", "#059669");
                _logger.LogInformation("First run login completed successfully for user: {Email}", Email);
                
                // Wait a moment for the user to see the success message
                await Task.Delay(1500);
                
                // Switch to SimulatorSelectionWindow
                var simulatorSelectionResult = _windowManager.ShowSimulatorSelectionWindow();
                // The selection result is only logged. SetupCompleted is raised whatever the
                // window returned.
                _logger.LogInformation("Simulator selection completed with result: {Result}", simulatorSelectionResult);
                
                // Close the first run window
                SetupCompleted?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                ShowStatus("Login failed. Please check your credentials.", "#DC2626");
                _logger.LogWarning("First run setup failed - invalid credentials for user: {Email}", Email);
            }
        }
        catch (Exception ex)
        {
            // This catch covers API errors and config-save errors alike.
            ShowStatus("Login failed. Please check your connection and try again.", "#DC2626");
            _logger.LogError(ex, "Error during first run setup login attempt for user: {Email}", Email);
        }
        finally
        {
            // This runs after success too, once SetupCompleted has already been raised.
            IsLoginEnabled = true;
        }
    }

    /// <summary>
    /// Reads the existing JSON first so that keys other than those changed here keep their values,
    /// then rewrites the whole file.
    /// </summary>
    private async Task SaveCredentialsPermanentlyAsync(string email, string password)
    {
        try
        {
            // Get the config file path from _appPaths
            var configFilePath = _appPaths.UserConfigFile;
            
            // Ensure the directory exists
            var configDir = Path.GetDirectoryName(configFilePath);
            // GetDirectoryName returns null or empty for a root or bare file name. In that case no
            // directory is created.
            if (!string.IsNullOrEmpty(configDir) && !Directory.Exists(configDir))
            {
                Directory.CreateDirectory(configDir);
            }

            // Load existing config or create new one
            JObject jsonConfig;
            if (File.Exists(configFilePath))
            {
                var existingJson = await File.ReadAllTextAsync(configFilePath);
                // An empty or whitespace-only file starts a fresh object. Malformed JSON makes
                // Parse throw, and the error reaches the outer catch.
                jsonConfig = string.IsNullOrWhiteSpace(existingJson) 
                    ? new JObject() 
                    : JObject.Parse(existingJson);
            }
            else
            {
                jsonConfig = new JObject();
            }

            var previousEmail = (string?)jsonConfig["ClubUserEmail"];
            var clientChanged = !string.Equals(previousEmail, email, StringComparison.OrdinalIgnoreCase);

            // Update credentials; the password is kept DPAPI-encrypted for this Windows user (ApiService decrypts it)
            jsonConfig["ClubUserEmail"] = email;
            // Encrypted with CurrentUser scope and no extra entropy, then stored as Base64, so
            // only the same Windows account can decrypt it.
            jsonConfig["ClubUserPassword"] = Convert.ToBase64String(
                ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));

            // A different client account invalidates the chosen simulator
            if (clientChanged)
            {
                jsonConfig.Remove("SimulatorId");
                jsonConfig.Remove("FacilityId");
                _logger.LogInformation("Client login changed ({PreviousEmail} -> {Email}) - resetting simulator selection and clearing caches",
                    string.IsNullOrEmpty(previousEmail) ? "(none)" : previousEmail, email);
            }
            
            // Save updated configuration back to file
            var updatedJson = jsonConfig.ToString(Newtonsoft.Json.Formatting.Indented);
            await File.WriteAllTextAsync(configFilePath, updatedJson);

            // Caches are cleared only after the file write succeeds. If the write throws, the
            // caches stay untouched.
            if (clientChanged)
            {
                ClearClientCaches();
            }

            _logger.LogInformation("Credentials saved successfully to user configuration file: {Path}", configFilePath);
            
            // Force a delay to ensure file system write is complete
            await Task.Delay(500);
            
            _logger.LogDebug("Configuration file update complete - changes should be picked up by services");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save credentials permanently");
            // Rethrowing lets LoginAsync skip the success path and show the failure.
            throw; // Re-throw to ensure the caller knows the operation failed
        }
    }

    /// <summary>
    /// Works on the bookings folder under the application base directory. Simulators.json is
    /// deleted, while the bookings files are reset to an empty JSON array. Files that are missing
    /// stay missing. Errors are only logged, so a cache problem never fails the login.
    /// </summary>
    private void ClearClientCaches()
    {
        try
        {
            var bookingsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bookings");

            var simulatorsFile = Path.Combine(bookingsDir, "Simulators.json");
            if (File.Exists(simulatorsFile))
            {
                File.Delete(simulatorsFile);
                _logger.LogInformation("Deleted cached simulators file on client switch: {Path}", simulatorsFile);
            }

            foreach (var fileName in new[] { "bookings.json", "bookings2.json" })
            {
                var bookingsFile = Path.Combine(bookingsDir, fileName);
                if (File.Exists(bookingsFile))
                {
                    File.WriteAllText(bookingsFile, "[]");
                    _logger.LogInformation("Cleared cached bookings file on client switch: {Path}", bookingsFile);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to clear client caches on client switch");
        }
    }

    /// <summary>
    /// Assigns through the generated setter so change notification still fires.
    /// </summary>
    public void SetPassword(string password)
    {
        Password = password;
    }

    /// <summary>
    /// The toolkit calls this after Email changes, hiding any stale status. Password changes do not
    /// hide it.
    /// </summary>
    partial void OnEmailChanged(string value)
    {
        if (IsStatusVisible)
        {
            IsStatusVisible = false;
        }
    }

    private void ShowStatus(string message, string color)
    {
        StatusMessage = message;
        StatusColor = color;
        IsStatusVisible = true;
    }

    /// <summary>
    /// Raised only after a successful login, a successful save and the return of the selection
    /// window.
    /// </summary>
    public event EventHandler? SetupCompleted;
}
