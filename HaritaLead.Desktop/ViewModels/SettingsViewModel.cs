/*
 * Settings screen state that loads stored application settings into observable properties, writes
 * them back after proxy validation, and offers commands for browser-engine checks, proxy testing,
 * license actions, picking an export folder and database backup. LoadAsync copies the stored model
 * into the fields, then fills the browser, license and database panels. Every command reports its
 * outcome through the shared StatusBanner/IsStatusError pair. The verify, repair and
 * license-verify commands share IsBusy as a re-entry guard.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using FluentValidation;
using HaritaLead.Core.Common;
using HaritaLead.Core.Enums;
using HaritaLead.Core.Interfaces;
using HaritaLead.Core.Models;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;

namespace HaritaLead.Desktop.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Injected collaborators, set once in the constructor and never reassigned.
    /// </summary>
    private readonly ISettingsStore _settingsStore;
    private readonly IPlaywrightBrowserManager _browserManager;
    private readonly ILicenseClient _licenseClient;
    private readonly IJobRepository _jobRepository;
    private readonly IValidator<ProxyConfig> _proxyValidator;

    /// <summary>
    /// LicenseDeactivated fires only after the user confirms and DeactivateAsync returns;
    /// LicenseRefreshed fires after every manual license verification, whether or not the license
    /// turned out valid.
    /// </summary>
    public event EventHandler? LicenseDeactivated;
    public event EventHandler? LicenseRefreshed;

    [ObservableProperty]
    private string _licenseServerUrl = "https://license-server.example";

    [ObservableProperty]
    private ScrapeSpeedProfile _defaultSpeedProfile = ScrapeSpeedProfile.Balanced;

    /// <summary>
    /// Not bounded while editing; SaveSettingsAsync clamps it to 1..8, so 12 is stored as 8 and 0
    /// as 1, though the field itself keeps the typed value.
    /// </summary>
    [ObservableProperty]
    private int _maxEnrichmentConcurrency = 4;

    [ObservableProperty]
    private bool _showBrowserWindow;

    [ObservableProperty]
    private string _defaultExportFolder = string.Empty;

    [ObservableProperty]
    private bool _proxyEnabled;

    [ObservableProperty]
    private ProxyProtocol _proxyProtocol;

    [ObservableProperty]
    private string _proxyHost = string.Empty;

    /// <summary>
    /// LoadAsync also falls back to 8080 when the stored port is zero or negative.
    /// </summary>
    [ObservableProperty]
    private int _proxyPort = 8080;

    [ObservableProperty]
    private string _proxyUsername = string.Empty;

    /// <summary>
    /// Held as a plain string; SaveSettingsAsync stores a blank value as null and, unlike the
    /// username, does not trim it.
    /// </summary>
    [ObservableProperty]
    private string _proxyPassword = string.Empty;

    [ObservableProperty]
    private string _browserStatusBadge = "Kontrol Ediliyor";

    [ObservableProperty]
    private string _browserPathText = "-";

    [ObservableProperty]
    private long _browserSizeBytes;

    [ObservableProperty]
    private string _licenseKeyMasked = "-";

    [ObservableProperty]
    private string _licensePlanText = "-";

    [ObservableProperty]
    private string _licenseDeviceText = "-";

    [ObservableProperty]
    private string _licenseLeaseText = "-";

    [ObservableProperty]
    private string _databaseStatsText = "-";

    /// <summary>
    /// Single message slot shared by every command; each command overwrites it, and IsStatusError
    /// tells whether the current text is an error.
    /// </summary>
    [ObservableProperty]
    private string? _statusBanner;

    [ObservableProperty]
    private bool _isStatusError;

    /// <summary>
    /// VerifyBrowser, RepairBrowser and VerifyLicenseNow return early while this is set;
    /// TestProxyAsync sets it but never checks it.
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;

    public SettingsViewModel(
        ISettingsStore settingsStore,
        IPlaywrightBrowserManager browserManager,
        ILicenseClient licenseClient,
        IJobRepository jobRepository,
        IValidator<ProxyConfig> proxyValidator)
    {
        _settingsStore = settingsStore;
        _browserManager = browserManager;
        _licenseClient = licenseClient;
        _jobRepository = jobRepository;
        _proxyValidator = proxyValidator;
    }

    /// <summary>
    /// Any exception from the store, license client or repository propagates to the caller, leaving
    /// the later panels unrefreshed.
    /// </summary>
    public async Task LoadAsync()
    {
        var loaded = await _settingsStore.LoadAsync();
        LicenseServerUrl = loaded.LicenseServerUrl;
        DefaultSpeedProfile = loaded.DefaultSpeedProfile;
        MaxEnrichmentConcurrency = loaded.MaxEnrichmentConcurrency;
        ShowBrowserWindow = loaded.ShowBrowserWindow;
        DefaultExportFolder = loaded.DefaultExportFolder;

        ProxyEnabled = loaded.Proxy.Enabled;
        ProxyProtocol = loaded.Proxy.Protocol;
        // Null host and credentials become empty strings because SaveSettingsAsync and
        // TestProxyAsync call Trim on them.
        ProxyHost = loaded.Proxy.Host ?? string.Empty;
        ProxyPort = loaded.Proxy.Port > 0 ? loaded.Proxy.Port : 8080;
        ProxyUsername = loaded.Proxy.Username ?? string.Empty;
        ProxyPassword = loaded.Proxy.Password ?? string.Empty;

        // GetStatus is a synchronous snapshot; no verification or repair happens on load.
        RefreshBrowserStatusUi(_browserManager.GetStatus());
        await RefreshLicenseStatusUiAsync();
        await RefreshDbStatsUiAsync();
    }

    [RelayCommand]
    private async Task SaveSettingsAsync()
    {
        // Clearing first means a stale message from an earlier command does not linger during
        // validation.
        StatusBanner = null;
        IsStatusError = false;

        // Whitespace-only username or password becomes null, so the validator and store see "no
        // credentials" rather than blanks.
        var proxyModel = new ProxyConfig(
            ProxyEnabled,
            ProxyProtocol,
            ProxyHost.Trim(),
            ProxyPort,
            string.IsNullOrWhiteSpace(ProxyUsername) ? null : ProxyUsername.Trim(),
            string.IsNullOrWhiteSpace(ProxyPassword) ? null : ProxyPassword);

        var validation = await _proxyValidator.ValidateAsync(proxyModel);
        // On failure all validator messages are joined with spaces and nothing is saved.
        if (!validation.IsValid)
        {
            IsStatusError = true;
            StatusBanner = string.Join(" ", validation.Errors.Select(e => e.ErrorMessage));
            return;
        }

        // URL and export folder are trimmed and concurrency clamped before persisting; the proxy
        // model is reused unchanged.
        var updated = new AppSettingsModel(
            LicenseServerUrl: LicenseServerUrl.Trim(),
            DefaultSpeedProfile: DefaultSpeedProfile,
            MaxEnrichmentConcurrency: Math.Clamp(MaxEnrichmentConcurrency, 1, 8),
            ShowBrowserWindow: ShowBrowserWindow,
            DefaultExportFolder: DefaultExportFolder.Trim(),
            Proxy: proxyModel);

        await _settingsStore.SaveAsync(updated);
        IsStatusError = false;
        StatusBanner = $"Ayarlar kaydedildi ({TurkeyTimeHelper.FormatDateTime(DateTime.UtcNow, "dd.MM.yyyy HH:mm")}).";
    }

    [RelayCommand]
    private async Task VerifyBrowserAsync()
    {
        if (IsBusy)
        {
            return;
        }

        try
        {
            IsBusy = true;
            StatusBanner = "Chromium bağlantısı doğrulanıyor...";
            IsStatusError = false;
            // forceReinstall false only checks and repairs when needed; a success without a Value
            // is treated as an error.
            var result = await _browserManager.VerifyOrRepairAsync(forceReinstall: false);
            if (result.IsSuccess && result.Value is not null)
            {
                RefreshBrowserStatusUi(result.Value);
                StatusBanner = $"Playwright Chromium motoru doğrulandı ({result.Value.VersionLabel}).";
            }
            else
            {
                IsStatusError = true;
                StatusBanner = result.Error;
            }
        }
        finally
        {
            // Resetting in finally keeps the guard from sticking if VerifyOrRepairAsync throws.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RepairBrowserAsync()
    {
        if (IsBusy)
        {
            return;
        }

        try
        {
            IsBusy = true;
            StatusBanner = "Chromium yeniden indiriliyor / onarılıyor...";
            IsStatusError = false;
            // Same flow as VerifyBrowserAsync but forces a reinstall.
            var result = await _browserManager.VerifyOrRepairAsync(forceReinstall: true);
            if (result.IsSuccess && result.Value is not null)
            {
                RefreshBrowserStatusUi(result.Value);
                StatusBanner = "Chromium motoru başarıyla onarıldı.";
            }
            else
            {
                IsStatusError = true;
                StatusBanner = result.Error;
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task TestProxyAsync()
    {
        // Unlike SaveSettingsAsync, the raw username and password are validated without
        // blank-to-null conversion.
        var proxyModel = new ProxyConfig(
            ProxyEnabled,
            ProxyProtocol,
            ProxyHost.Trim(),
            ProxyPort,
            ProxyUsername,
            ProxyPassword);

        var validation = await _proxyValidator.ValidateAsync(proxyModel);
        if (!validation.IsValid)
        {
            IsStatusError = true;
            StatusBanner = string.Join(" ", validation.Errors.Select(e => e.ErrorMessage));
            return;
        }

        // Validation still runs when the proxy is disabled; a disabled proxy then reports a direct
        // connection without any network call.
        if (!ProxyEnabled)
        {
            IsStatusError = false;
            StatusBanner = "Özel proxy kapalı; tarama doğrudan yerel IP üzerinden yapılır (0 TL maliyet).";
            return;
        }

        try
        {
            IsBusy = true;
            var proxyUrl = ProxyProtocol == ProxyProtocol.Socks5
                ? $"socks5://{ProxyHost.Trim()}:{ProxyPort}"
                : $"http://{ProxyHost.Trim()}:{ProxyPort}";
            var webProxy = new System.Net.WebProxy(proxyUrl);
            // Credentials are attached only when a username is present; the password goes through
            // untrimmed.
            if (!string.IsNullOrWhiteSpace(ProxyUsername))
            {
                webProxy.Credentials = new System.Net.NetworkCredential(ProxyUsername.Trim(), ProxyPassword);
            }

            using var handler = new HttpClientHandler { Proxy = webProxy, UseProxy = true };
            // An 8-second timeout bounds the test; a timeout surfaces as an exception caught
            // below.
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(8) };
            using var response = await client.GetAsync("https://www.google.com/generate_204");
            // Any 2xx counts as success; a 407 from the proxy shows "Proxy yanıt kodu: 407".
            IsStatusError = !response.IsSuccessStatusCode;
            StatusBanner = response.IsSuccessStatusCode
                ? "Proxy bağlantısı başarılı (HTTP 204)."
                : $"Proxy yanıt kodu: {(int)response.StatusCode}";
        }
        catch (Exception ex)
        {
            // Connection, DNS, TLS and timeout failures all end up here with the exception message
            // shown.
            IsStatusError = true;
            StatusBanner = $"Proxy test hatası: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task VerifyLicenseNowAsync()
    {
        if (IsBusy)
        {
            return;
        }

        try
        {
            IsBusy = true;
            // Offline lease fallback lets a cached lease count when the server is unreachable.
            var state = await _licenseClient.VerifyAsync(allowOfflineLeaseFallback: true);
            // The panel is re-read from GetCurrentStateAsync, while the banner uses the state
            // returned by VerifyAsync.
            await RefreshLicenseStatusUiAsync();
            IsStatusError = !state.IsLicensed;
            StatusBanner = state.Message;
            LicenseRefreshed?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task DeactivateLicenseAsync()
    {
        // Blocking modal confirmation; anything other than Yes leaves the license untouched.
        var confirm = MessageBox.Show(
            "Bu bilgisayardaki lisans aktivasyonunu kaldırmak istediğinizden emin misiniz? Başka bir bilgisayara taşımak için kullanabilirsiniz.",
            "Lisansı Kaldır",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        // No IsBusy guard and no banner update; reacting to deactivation is left to
        // LicenseDeactivated subscribers.
        await _licenseClient.DeactivateAsync();
        LicenseDeactivated?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void ChooseExportFolder()
    {
        // Falls back to Documents when the current folder is empty or no longer exists.
        var dialog = new OpenFolderDialog
        {
            Title = "Varsayılan Dışa Aktarım Klasörünü Seçin",
            InitialDirectory = Directory.Exists(DefaultExportFolder) ? DefaultExportFolder : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };

        if (dialog.ShowDialog() == true)
        {
            // Only updates the property; the choice is persisted on the next save.
            DefaultExportFolder = dialog.FolderName;
        }
    }

    [RelayCommand]
    private async Task BackupDatabaseAsync()
    {
        var dialog = new SaveFileDialog
        {
            FileName = $"haritalead_yedek_{DateTime.Now:yyyyMMdd}.db",
            Filter = "SQLite Veritabanı (*.db)|*.db",
            Title = "Veritabanını Yedekle"
        };

        // Cancelling the dialog returns silently without touching the banner.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The repository returns a Result; on success its Value is shown in the banner.
        var result = await _jobRepository.BackupDatabaseAsync(dialog.FileName);
        IsStatusError = !result.IsSuccess;
        StatusBanner = result.IsSuccess
            ? $"Veritabanı yedeği alındı: {result.Value}"
            : result.Error;
    }

    private void RefreshBrowserStatusUi(BrowserStatusInfo status)
    {
        BrowserStatusBadge = status.IsInstalled ? $"Kurulu ve Hazır ({status.VersionLabel})" : "Kurulu Değil";
        // When the path is null the default Playwright folder text is shown instead.
        BrowserPathText = status.ExecutablePath ?? @"%LocalAppData%\ms-playwright";
        BrowserSizeBytes = status.SizeBytes;
    }

    private async Task RefreshLicenseStatusUiAsync()
    {
        var state = await _licenseClient.GetCurrentStateAsync();
        LicenseKeyMasked = state.LicenseKeyMasked ?? "-";
        LicensePlanText = state.PlanCode ?? "-";
        // With MaxDevices 3, ActiveDevices 1 and machine "PC1" this shows "1 / 3 Cihaz (PC1)";
        // with MaxDevices 0 only the machine name.
        LicenseDeviceText = state.MaxDevices > 0 ? $"{state.ActiveDevices} / {state.MaxDevices} Cihaz ({state.MachineName})" : state.MachineName;
        // When no lease expiry exists the license state message fills the lease line.
        LicenseLeaseText = state.LeaseUntilUtc.HasValue
            ? $"Geçerli: {TurkeyTimeHelper.FormatDateTime(state.LeaseUntilUtc.Value, "dd.MM.yyyy HH:mm")} (Ed25519)"
            : state.Message;
    }

    private async Task RefreshDbStatsUiAsync()
    {
        var stats = await _jobRepository.GetDatabaseStatsAsync();
        // 5,242,880 bytes gives 5.0 MB, formatted with one decimal through TrCulture.
        var sizeMb = stats.SizeBytes / (1024.0 * 1024.0);
        // The WAL text is a fixed literal, not read from the database.
        DatabaseStatsText = $"SQLite WAL Modu Aktif · {sizeMb.ToString("0.0", TurkeyTimeHelper.TrCulture)} MB · {TurkeyTimeHelper.FormatCount(stats.TotalBusinesses)} İşletme / {stats.TotalJobs} İş";
    }
}
