/*
 * Starts the WPF application. It builds a service container from appsettings.json and the
 * infrastructure, view model and validator registrations, then sets up the database. It then opens
 * either the main window or the license activation window, depending on the stored license state.
 * The two windows hand off to each other: a successful activation opens the main window, and a
 * deactivation reopens the license window. Each handoff hides the old window, opens the new one,
 * and only then closes the old one, so the Closed handlers do not see zero windows. Any startup
 * exception shows an error box and exits with code -1.
 */
using System;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using HaritaLead.Infrastructure;
using HaritaLead.Core.Interfaces;
using HaritaLead.Desktop.ViewModels;
using HaritaLead.Desktop.Views;
using FluentValidation;
using HaritaLead.Core.Models;
using HaritaLead.Core.Validators;

namespace HaritaLead.Desktop;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Null until OnStartup builds it. Both show methods return without doing anything while it is
    /// null, and OnExit disposes it.
    /// </summary>
    private ServiceProvider? _serviceProvider;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        try
        {
            IServiceCollection services = ConfigureServices();
            // Every later GetRequiredService call resolves from this container.
            _serviceProvider = services.BuildServiceProvider();

            // Initialize database on application startup
            IJobRepository jobRepository = _serviceProvider.GetRequiredService<IJobRepository>();
            await jobRepository.InitializeDatabaseAsync();

            // Determine which window to open first based on license state
            ILicenseClient licenseClient = _serviceProvider.GetRequiredService<ILicenseClient>();
            HaritaLead.Core.Models.LicenseStateInfo currentState = await licenseClient.GetCurrentStateAsync();

            if (currentState.IsLicensed)
            {
                await ShowMainWindowAsync();
            }
            else
            {
                await ShowLicenseWindowAsync();
            }
        }
        catch (Exception ex)
        {
            // The message box text includes the exception message, and the app then shuts down
            // with exit code -1.
            System.Windows.MessageBox.Show(
                $"Uygulama başlatılırken beklenmeyen bir hata oluştu:\n{ex.Message}",
                "PinRadar Başlatma Hatası",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            System.Windows.Application.Current.Shutdown(-1);
        }
    }

    /// <summary>
    /// Shows the window before awaiting InitializeAsync, so the window appears while the view model
    /// loads.
    /// </summary>
    private async System.Threading.Tasks.Task ShowLicenseWindowAsync()
    {
        if (_serviceProvider == null)
        {
            return;
        }

        // Transient registration, so every handoff back from the main window gets a fresh view
        // model.
        LicenseActivationViewModel licenseViewModel = _serviceProvider.GetRequiredService<LicenseActivationViewModel>();
        LicenseActivationWindow licenseWindow = new LicenseActivationWindow(licenseViewModel);

        // Subscribe to successful activation
        licenseViewModel.ActivationSucceeded += async (_, _) =>
        {
            // The license window is hidden but not closed while the main window opens, so it still
            // counts in Application.Windows. Closing it last lets its Closed handler see the main
            // window and skip shutdown.
            licenseWindow.Hide();
            await ShowMainWindowAsync();
            licenseWindow.Close();
        };

        // Application.Windows still lists hidden windows, so this shuts down only when no other
        // window exists.
        licenseWindow.Closed += (_, _) =>
        {
            // If License window is closed and main window isn't open, shutdown
            if (System.Windows.Application.Current.Windows.Count == 0)
            {
                System.Windows.Application.Current.Shutdown();
            }
        };

        licenseWindow.Show();
        await licenseViewModel.InitializeAsync();
    }

    private async System.Threading.Tasks.Task ShowMainWindowAsync()
    {
        if (_serviceProvider == null)
        {
            return;
        }

        // Resolved as transient, so each call builds a new MainViewModel and window.
        MainViewModel mainViewModel = _serviceProvider.GetRequiredService<MainViewModel>();
        MainWindow mainWindow = new MainWindow(mainViewModel);

        // Subscribe to license deactivation (re-launch license window if user deactivates)
        mainViewModel.LicenseDeactivated += async (_, _) =>
        {
            // Same order as the activation handoff: hide, open the license window, then close.
            // Closing first would leave zero windows and trigger shutdown.
            mainWindow.Hide();
            await ShowLicenseWindowAsync();
            mainWindow.Close();
        };

        mainWindow.Closed += (_, _) =>
        {
            // If main window is closed and license window isn't open, shutdown
            if (System.Windows.Application.Current.Windows.Count == 0)
            {
                System.Windows.Application.Current.Shutdown();
            }
        };

        mainWindow.Show();
        await mainViewModel.InitializeAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposes the container along with the disposable services it created.
        _serviceProvider?.Dispose();
        base.OnExit(e);
    }

    private static IServiceCollection ConfigureServices()
    {
        // Tell the configuration builder to look in the application's base directory
        string baseDir = AppContext.BaseDirectory;
        // The JSON file is optional, so a missing appsettings.json leaves the section empty. It is
        // read once, because reloadOnChange is false.
        IConfigurationRoot configuration = new ConfigurationBuilder()
            .SetBasePath(baseDir)
            .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false)
            .Build();

        ServiceCollection services = new ServiceCollection();

        // Register Configuration
        services.AddSingleton<IConfiguration>(configuration);

        // Register Infrastructure services from HaritaLead.Infrastructure
        services.AddHaritaLeadInfrastructure(options =>
        {
            // Read standard settings from appsettings.json
            IConfigurationSection haritaSection = configuration.GetSection("HaritaLead");
            // Only non-blank values are applied. A missing or whitespace key leaves that option as
            // AddHaritaLeadInfrastructure already set it.
            if (!string.IsNullOrWhiteSpace(haritaSection["AppCode"]))
            {
                options.AppCode = haritaSection["AppCode"]!;
            }
            if (!string.IsNullOrWhiteSpace(haritaSection["DefaultLicenseServerUrl"]))
            {
                options.DefaultLicenseServerUrl = haritaSection["DefaultLicenseServerUrl"]!;
            }
            if (!string.IsNullOrWhiteSpace(haritaSection["EmbeddedPublicKeyBase64"]))
            {
                options.EmbeddedPublicKeyBase64 = haritaSection["EmbeddedPublicKeyBase64"]!;
            }
            if (!string.IsNullOrWhiteSpace(haritaSection["AppVersion"]))
            {
                options.AppVersion = haritaSection["AppVersion"]!;
            }
            if (!string.IsNullOrWhiteSpace(haritaSection["MapsBaseUrl"]))
            {
                options.MapsBaseUrl = haritaSection["MapsBaseUrl"]!;
            }
        });

        // Register Core validators
        services.AddSingleton<IValidator<SearchRequest>, SearchRequestValidator>();
        // Validators are registered as singletons and shared by every view model that resolves
        // them.
        services.AddSingleton<IValidator<LicenseActivationInput>, LicenseActivationValidator>();
        services.AddSingleton<IValidator<ProxyConfig>, ProxyConfigValidator>();
        services.AddSingleton<IValidator<ExportOptions>, ExportOptionsValidator>();

        // Register ViewModels
        services.AddTransient<LicenseActivationViewModel>();
        // View models are transient, so each resolution returns a new instance.
        services.AddTransient<MainViewModel>();
        services.AddTransient<ScannerViewModel>();
        services.AddTransient<JobHistoryViewModel>();
        services.AddTransient<ExportViewModel>();
        services.AddTransient<SettingsViewModel>();

        return services;
    }
}
