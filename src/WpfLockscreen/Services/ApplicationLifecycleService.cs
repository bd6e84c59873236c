using System.Diagnostics;
using System.Windows;
using Microsoft.Extensions.Logging;
using WpfLockscreen.Services.Interfaces;

namespace WpfLockscreen.Services
{
    /// <summary>
    /// WPF-based implementation of application lifecycle management.
    /// Uses Process.Start() to launch new instance and Application.Current.Shutdown() for controlled exit.
    /// </summary>
    public class ApplicationLifecycleService : IApplicationLifecycleService
    {
        private readonly ILogger<ApplicationLifecycleService> _logger;

        public ApplicationLifecycleService(ILogger<ApplicationLifecycleService> logger)
        {
            _logger = logger;
        }

        public void Restart()
        {
            if (LaunchNewInstance())
            {
                _logger.LogInformation("New application instance started - shutting down current instance for restart");
                ShutdownApplication(exitCode: 0);
            }
            else
            {
                _logger.LogError("Restart aborted - could not launch a new application instance; keeping current instance running");
            }
        }

        public void Shutdown(int exitCode = 0)
        {
            _logger.LogInformation("Application shutdown requested (exit code {ExitCode})", exitCode);
            ShutdownApplication(exitCode);
        }

        /// <summary>
        /// Spawns a new application instance using the current executable path.
        /// </summary>
        /// <returns>True if the new instance was launched successfully; otherwise false.</returns>
        protected virtual bool LaunchNewInstance()
        {
            try
            {
                var executablePath = Environment.ProcessPath;

                if (string.IsNullOrEmpty(executablePath))
                {
                    _logger.LogWarning("Could not determine executable path for restart");
                    return false;
                }

                var startInfo = new ProcessStartInfo
                {
                    FileName = executablePath,
                    UseShellExecute = true
                };
                Process.Start(startInfo);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to launch new application instance for restart");
                return false;
            }
        }

        /// <summary>
        /// Gracefully shuts down the WPF application with the specified exit code.
        /// </summary>
        protected virtual void ShutdownApplication(int exitCode)
        {
            var app = Application.Current;
            if (app is null)
            {
                _logger.LogWarning("Application.Current is null - exiting process directly with code {ExitCode}", exitCode);
                Environment.Exit(exitCode);
                return;
            }

            app.Dispatcher.Invoke(() => app.Shutdown(exitCode));
        }
    }
}
