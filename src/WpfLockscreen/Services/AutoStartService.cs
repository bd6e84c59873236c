using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System.Reflection;
using WpfLockscreen.Services.Interfaces;

namespace WpfLockscreen.Services
{
    /// <summary>
    /// Service for managing auto-start configuration using Windows Registry (HKCU).
    /// Enables application to start automatically when the user logs on.
    /// 
    /// Uses HKCU, which doesn't need admin rights.
    /// Registry Entry: HKCU\Software\Microsoft\Windows\CurrentVersion\Run\Brinero
    /// </summary>
    public class AutoStartService : IAutoStartService
    {
        private const string RegistryKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string AppName = "Brinero";

        private readonly ILogger<AutoStartService> _logger;
        private readonly string _executablePath;

        public AutoStartService(ILogger<AutoStartService> logger)
        {
            _logger = logger;
            _executablePath = Environment.ProcessPath ?? Assembly.GetExecutingAssembly().Location;
        }

        /// <summary>
        /// Checks if auto-start is currently enabled in Windows Registry.
        /// </summary>
        public bool IsAutoStartEnabled
        {
            get
            {
                try
                {
                    using var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, false);
                    var value = key?.GetValue(AppName) as string;
                    
                    // Check if value exists and points to our executable
                    var isEnabled = !string.IsNullOrEmpty(value) && 
                                   value.Equals($"\"{_executablePath}\"", StringComparison.OrdinalIgnoreCase);
                    
                    _logger.LogDebug("Auto-start status check: Enabled={IsEnabled}, RegistryValue={Value}, ExpectedPath={ExpectedPath}", 
                        isEnabled, value ?? "(null)", $"\"{_executablePath}\"");
                    
                    return isEnabled;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to check auto-start status from registry");
                    return false;
                }
            }
        }

        /// <summary>
        /// Enables auto-start by adding registry entry in HKCU.
        ///
        /// IMPLEMENTATION NOTES:
        /// - HKCU\Software\Microsoft\Windows\CurrentVersion\Run: Access to user hive doesn't require admin
        /// - We quote the path to handle spaces in path
        /// - Executable path must be absolute (no relative paths allowed in registry)
        /// </summary>
        public void EnableAutoStart()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, true))
                {
                    if (key == null)
                    {
                        _logger.LogError("Failed to open registry key for auto-start: {KeyPath}", RegistryKeyPath);
                        return;
                    }

                    // Quote the path to handle spaces correctly
                    var quotedPath = $"\"{_executablePath}\"";
                    key.SetValue(AppName, quotedPath);
                    
                    _logger.LogInformation("Auto-start enabled via registry. Path: {ExecutablePath}", _executablePath);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to enable auto-start in registry");
                throw;
            }
        }

        /// <summary>
        /// Disables auto-start by removing registry entry.
        /// </summary>
        public void DisableAutoStart()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, true))
                {
                    if (key == null)
                    {
                        _logger.LogWarning("Registry key not found when disabling auto-start: {KeyPath}", RegistryKeyPath);
                        return;
                    }

                    if (key.GetValue(AppName) != null)
                    {
                        key.DeleteValue(AppName, false);
                        _logger.LogInformation("Auto-start disabled - registry entry removed");
                    }
                    else
                    {
                        _logger.LogDebug("Auto-start was not enabled - nothing to disable");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to disable auto-start in registry");
                throw;
            }
        }

        /// <summary>
        /// Sets auto-start enabled or disabled based on parameter.
        /// </summary>
        public void SetAutoStart(bool enabled)
        {
            if (enabled)
                EnableAutoStart();
            else
                DisableAutoStart();
        }
    }
}
