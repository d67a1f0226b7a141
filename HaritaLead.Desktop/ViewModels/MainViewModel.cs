/*
 * Acts as the application shell: it owns the scanner, history and settings view models, switches
 * tabs, and keeps the header's license badge and database record count current. The constructor
 * wires child events to shell actions, so opening or resuming a job from history loads it into the
 * scanner and then shows the Scanner tab, and the scanner's export request loads that job into
 * history and then shows Export. Each tab change refreshes the header, then loads that tab's data.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HaritaLead.Core.Interfaces;

namespace HaritaLead.Desktop.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private readonly ILicenseClient _licenseClient;
    private readonly IJobRepository _jobRepository;

    /// <summary>
    /// Setting this runs OnCurrentTabChanged, which starts the header refresh and tab loading.
    /// </summary>
    [ObservableProperty] private AppNavigationTab _currentTab;
    [ObservableProperty] private string _licensePlanBadge = "PRO-1PC · Aktif";
    [ObservableProperty] private string _licenseSubText = "DijitalKasa Ed25519 Doğrulandı";
    [ObservableProperty] private string _databaseSummaryText = "SQLite: 0 Kayıt";
    [ObservableProperty] private string _appVersionText = "v1.0.0";

    public ScannerViewModel Scanner { get; }
    public JobHistoryViewModel History { get; }
    public SettingsViewModel Settings { get; }

    public event EventHandler? LicenseDeactivated;

    public MainViewModel(
        ScannerViewModel scanner,
        JobHistoryViewModel history,
        SettingsViewModel settings,
        ILicenseClient licenseClient,
        IJobRepository jobRepository)
    {
        Scanner = scanner;
        History = history;
        Settings = settings;
        _licenseClient = licenseClient;
        _jobRepository = jobRepository;

        // Async lambdas on events run as async void; the job is loaded before the tab switches, so
        // the Scanner tab appears with the job already in place.
        History.OpenJobRequested += async (_, jobId) =>
        {
            await Scanner.LoadJobAsync(jobId);
            CurrentTab = AppNavigationTab.Scanner;
        };
        History.ResumeJobRequested += async (_, jobId) =>
        {
            await Scanner.LoadAndResumeJobAsync(jobId);
            CurrentTab = AppNavigationTab.Scanner;
        };

        // Re-raised with the shell as sender, so listeners only need to subscribe here.
        Settings.LicenseDeactivated += (_, _) => LicenseDeactivated?.Invoke(this, EventArgs.Empty);
        Settings.LicenseRefreshed += async (_, _) => await RefreshShellHeaderAsync();

        Scanner.NavigateToExportRequested += async (_, jobId) =>
        {
            // Switching to Export afterwards triggers another History.LoadAsync, this time with
            // Scanner.ActiveJobId.
            await History.LoadAsync(jobId);
            CurrentTab = AppNavigationTab.Export;
        };
    }

    public async Task InitializeAsync()
    {
        // Header first, then scanner setup, each awaited in turn.
        await RefreshShellHeaderAsync();
        await Scanner.InitializeAsync();
    }

    partial void OnCurrentTabChanged(AppNavigationTab value)
    {
        // The returned task is discarded so the property setter returns at once; exceptions thrown
        // while loading are not observed here.
        _ = OnTabActivatedAsync(value);
    }

    private async Task OnTabActivatedAsync(AppNavigationTab tab)
    {
        await RefreshShellHeaderAsync();

        // The Scanner tab has no case, so only the header is refreshed for it.
        switch (tab)
        {
            case AppNavigationTab.History:
                await History.LoadAsync();
                break;
            case AppNavigationTab.Export:
                await History.LoadAsync(Scanner.ActiveJobId);
                break;
            case AppNavigationTab.Settings:
                await Settings.LoadAsync();
                break;
        }
    }

    [RelayCommand]
    private void Navigate(AppNavigationTab tab)
    {
        CurrentTab = tab;
    }

    public async Task RefreshShellHeaderAsync()
    {
        var license = await _licenseClient.GetCurrentStateAsync();
        // A licensed state with a null PlanCode shows as "PRO · Aktif".
        if (license.IsLicensed)
        {
            LicensePlanBadge = $"{license.PlanCode ?? "PRO"} · Aktif";
            LicenseSubText = license.IsOfflineVerification
                ? "Çevrimdışı Lease (Ed25519)"
                : "DijitalKasa Ed25519 Doğrulandı";
        }
        else
        {
            LicensePlanBadge = "Lisans Pasif";
            // The client's message, such as the reason the license is inactive, is shown beneath
            // the badge.
            LicenseSubText = license.Message;
        }

        var stats = await _jobRepository.GetDatabaseStatsAsync();
        // The record count comes from the job repository's stats and is formatted by
        // TurkeyTimeHelper.FormatCount.
        DatabaseSummaryText = $"SQLite: {Core.Common.TurkeyTimeHelper.FormatCount(stats.TotalBusinesses)} Kayıt";
    }
}
