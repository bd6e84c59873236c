/*
 * The composition root. Builds configuration (appsettings.json, then usersettings.json on top),
 * Serilog logging behind ILogger<T>, and one service registration for every service, view model
 * and view; then walks the start in the order the code implies: first run, licence, login,
 * settings and language, the main window, and the background services.
 */
using System.Windows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using WpfLockscreen.Configuration;
using WpfLockscreen.Services;
using WpfLockscreen.Services.Interfaces;
using WpfLockscreen.Services.Projector;
using WpfLockscreen.Services.Projector.Local;
using WpfLockscreen.Services.Theming;
using WpfLockscreen.ViewModels;
using WpfLockscreen.Views;

namespace WpfLockscreen;

public partial class App : Application
{
    private ServiceProvider? _services;
    private Microsoft.Extensions.Logging.ILogger? _logger;

    /// <summary>The app's services, for windows that callers build with a parameterless constructor.</summary>
    public static IServiceProvider Services => ((App)Current)._services!;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var paths = CreatePaths();
        Directory.CreateDirectory(Path.GetDirectoryName(paths.UserConfigFile)!);
        var configuration = new ConfigurationBuilder()
            .AddJsonFile(paths.ConfigFile, optional: false, reloadOnChange: true)
            .AddJsonFile(paths.UserConfigFile, optional: true, reloadOnChange: true)
            .Build();

        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(Path.Combine(paths.LogsDirectory, "lockscreen-.log"), rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14)
            .CreateLogger();

        _services = ConfigureServices(configuration, paths).BuildServiceProvider();
        _logger = _services.GetRequiredService<ILogger<App>>();
        DispatcherUnhandledException += (_, args) => _logger.LogError(args.Exception, "Unhandled UI exception");

        try
        {
            await StartAsync(configuration);
        }
        catch (Exception ex)
        {
            _logger.LogCritical(ex, "Start failed");
            Shutdown(1);
        }
    }

    private async Task StartAsync(IConfigurationRoot configuration)
    {
        var services = _services!;
        services.GetRequiredService<ISecretsService>().ValidateRequiredSecrets();
        var autoStart = services.GetRequiredService<IAutoStartService>();
        if (!autoStart.IsAutoStartEnabled)
        {
            autoStart.EnableAutoStart();
        }

        var lifecycle = services.GetRequiredService<IApplicationLifecycleService>();
        // Loads the English strings before the first window; MainWindowViewModel applies the settings' language.
        services.GetRequiredService<ILocalizationService>();
        var windowManager = services.GetRequiredService<IWindowManager>();
        if (string.IsNullOrEmpty(configuration["ClubUserEmail"]) || string.IsNullOrEmpty(configuration["ClubUserPassword"])
            || string.IsNullOrEmpty(configuration["SimulatorId"]))
        {
            // The selection window saves SimulatorId (its ConfigurationSaved); the app then restarts
            // so that every service starts on the saved configuration.
            _logger!.LogInformation("Credentials or SimulatorId missing - showing first-run setup");
            var completed = windowManager.ShowFirstRunWindow();
            configuration.Reload();
            if (completed && !string.IsNullOrEmpty(configuration["SimulatorId"]))
            {
                lifecycle.Restart();
            }
            else
            {
                Shutdown();
            }

            return;
        }

        var license = services.GetRequiredService<ILicenseService>();
        license.InternetRestoredRestartRequired += (_, _) => Dispatcher.Invoke(lifecycle.Restart);
        if (!await WaitForValidLicenseAsync(license))
        {
            Shutdown();
            return;
        }

        // The daily check, also when the gate passed through the licence window's Retry or the network wait.
        await license.StartDailyLicenseCheckAsync();

        var api = services.GetRequiredService<IApiService>();
        if (!await api.LoginAsync())
        {
            _logger!.LogWarning("Login failed at start - the initializer retries");
        }

        // Started before the settings load: the load always raises SettingsUpdated, which carries the
        // client id of the offline palette cache and is the theme's fetch at start.
        services.GetRequiredService<LockscreenThemeService>().Start();
        var appSettings = services.GetRequiredService<IAppSettingsService>();
        await appSettings.LoadSettingsAsync(configuration["SimulatorId"]);

        MainWindow = services.GetRequiredService<MainWindow>();

        services.GetRequiredService<IWarningService>().Start();
        await services.GetRequiredService<IProjectorAgentService>().StartAsync();
        services.GetRequiredService<IProjectorLockSyncService>().Start();
    }

    /// <summary>
    /// Runs the licence check at start. Invalid shows the licence window, which lets the
    /// start go on only after a successful retry; waiting for the network goes on once a
    /// later check says valid. Returns false when the app must not go on.
    /// </summary>
    private async Task<bool> WaitForValidLicenseAsync(ILicenseService license)
    {
        var laterCheck = new TaskCompletionSource<LicenseValidationEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<LicenseValidationEventArgs> onValidated = (_, args) => laterCheck.TrySetResult(args);
        license.LicenseValidationCompleted += onValidated;
        try
        {
            var result = await license.InitializeAsync();
            string? error = null;
            if (result == LicenseStartupResult.WaitingForNetwork)
            {
                _logger!.LogWarning("No network at start - waiting for the licence check");
                var args = await laterCheck.Task;
                if (args.IsValid)
                {
                    return true;
                }

                error = args.ErrorMessage;
            }
            else if (result == LicenseStartupResult.Valid)
            {
                return true;
            }

            return ShowLicenseErrorWindow(error);
        }
        finally
        {
            license.LicenseValidationCompleted -= onValidated;
        }
    }

    private bool ShowLicenseErrorWindow(string? error)
    {
        _logger!.LogWarning("Licence invalid - showing the licence window");
        var window = _services!.GetRequiredService<LicenseErrorWindow>();
        var viewModel = (LicenseErrorWindowViewModel)window.DataContext;
        if (!string.IsNullOrEmpty(error))
        {
            viewModel.SetErrorMessage(error);
        }

        var valid = false;
        viewModel.LicenseRetryCompleted += (_, ok) =>
        {
            if (ok)
            {
                valid = true;
                window.Close();
            }
        };
        window.ShowDialog();
        return valid;
    }

    private static AppPaths CreatePaths()
    {
        var dataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrineroData");
        return new AppPaths
        {
            ConfigFile = Path.Combine(AppContext.BaseDirectory, "appsettings.json"),
            UserConfigFile = Path.Combine(dataRoot, "usersettings.json"),
            // The booking files lie where BookingService, ApplicationInitializer and ApiService look.
            SimulatorsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bookings", "Simulators.json"),
            BookingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bookings", "bookings.json"),
            LogsDirectory = Path.Combine(dataRoot, "logs"),
            LicenseCacheFile = Path.Combine(dataRoot, "license.cache")
        };
    }

    private static ServiceCollection ConfigureServices(IConfigurationRoot configuration, AppPaths paths)
    {
        var services = new ServiceCollection();
        services.AddLogging(builder => builder.AddSerilog(dispose: true));
        services.AddSingleton<IConfiguration>(configuration);
        services.AddSingleton(paths);
        services.AddSingleton(configuration.GetSection("SecurityCodes").Get<SecurityCodes>() ?? new SecurityCodes());
        services.AddSingleton<HttpClient>();
        var dataRoot = Path.GetDirectoryName(paths.UserConfigFile)!;

        // Backend
        services.AddSingleton<ApiHostSelector>();
        services.AddSingleton<ApiHostFailoverHandler>();
        services.AddSingleton<IApiService, ApiService>();
        services.AddSingleton<ISignalRService, SignalRService>();
        services.AddSingleton<IPauseCodeValidationService, PauseCodeValidationService>();
        services.AddSingleton<IScreenPauseService, ScreenPauseService>();
        services.AddSingleton<IScheduledTaskService>(sp => new ScheduledTaskService(
            Path.Combine(dataRoot, "scheduled-tasks.json"), sp.GetRequiredService<ILogger<ScheduledTaskService>>()));
        services.AddSingleton<ILicenseService, LicenseService>();

        // Bookings, settings and the start
        services.AddSingleton<IDataService, DataService>();
        services.AddSingleton<IBookingService, BookingService>();
        services.AddSingleton<IBookingOrchestrationService, BookingOrchestrationService>();
        services.AddSingleton<ITimerService, TimerService>();
        services.AddSingleton<IConfigurationService, ConfigurationService>();
        services.AddSingleton<IAppSettingsService, AppSettingsService>();
        services.AddSingleton<IApplicationInitializer, ApplicationInitializer>();
        services.AddSingleton<ISecretsService, SecretsService>();
        services.AddSingleton<IAutoStartService, AutoStartService>();
        services.AddSingleton<IApplicationLifecycleService, ApplicationLifecycleService>();
        services.AddSingleton<ScreenStatusService>();

        // UI services
        services.AddSingleton<ILocalizationService, LocalizationService>();
        services.AddSingleton<IDialogService, DialogService>();
        services.AddSingleton<IWindowManager, WindowManager>();
        services.AddSingleton<IQRCodeService, QRCodeService>();
        services.AddSingleton<IAdvertisementService>(sp => ActivatorUtilities.CreateInstance<AdvertisementService>(
            sp, sp.GetRequiredService<IApiService>().GetAuthenticatedHttpClient()));
        services.AddSingleton<IWarningService, WarningService>();
        services.AddSingleton<IThemeResourceSink, WpfThemeResourceSink>();
        services.AddSingleton<LockscreenThemeService>();

        // Projector
        services.AddSingleton<IProjectorController, PJLinkProjectorController>();
        services.AddSingleton<ProjectorControlSettings>();
        services.AddSingleton<IProjectorStateResolver, ProjectorStateResolver>();
        services.AddSingleton(sp => new ProjectorTransitionJournal(
            Path.Combine(dataRoot, "projector-journal.json"), sp.GetRequiredService<ILogger<ProjectorTransitionJournal>>()));
        services.AddSingleton(sp => new ProjectorRegistrationStore(
            Path.Combine(dataRoot, "projector-registration.json"), sp.GetRequiredService<ILogger<ProjectorRegistrationStore>>()));
        services.AddSingleton<IProjectorAutomationService, ProjectorAutomationService>();
        services.AddSingleton<IProjectorAgentService, ProjectorAgentService>();
        services.AddSingleton<IProjectorLockSyncService, ProjectorLockSyncService>();

        // View models and views
        services.AddSingleton<MainWindowViewModel>();
        services.AddTransient<TimerWindowViewModel>();
        services.AddTransient<ThanksWindowViewModel>();
        services.AddTransient<FirstRunWindowViewModel>();
        services.AddTransient<SimulatorSelectionWindowViewModel>();
        services.AddTransient<LicenseErrorWindowViewModel>();
        services.AddTransient<NotificationWindowViewModel>();
        services.AddSingleton<MainWindow>();
        services.AddTransient<LicenseErrorWindow>();
        return services;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _logger?.LogInformation("Application exiting (code {ExitCode})", e.ApplicationExitCode);
        if (_services != null)
        {
            _services.GetService<ILicenseService>()?.StopLicenseCheck();
            _services.GetService<IScheduledTaskService>()?.StopAllTasks();
            // Disposal stops every service; the container disposes them in reverse order of creation.
            if (!_services.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(10)))
            {
                Log.Warning("Services did not dispose within 10 seconds");
            }
        }

        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
