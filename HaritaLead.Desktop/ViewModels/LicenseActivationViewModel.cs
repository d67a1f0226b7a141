/*
 * Runs the license activation screen. It shows this machine's hardware display code, loads the
 * saved license server address, reports whether the Playwright-managed Chromium browser is
 * installed, and can install it on request. Activation normalizes the key, validates key and
 * server URL, calls the license client, and only after a licensed result installs the browser if
 * needed, then raises ActivationSucceeded. Both commands return early while IsBusy is set, and
 * InitializeAsync should run before use so ServerUrl reflects saved settings.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluentValidation;
using HaritaLead.Core.Common;
using HaritaLead.Core.Interfaces;
using HaritaLead.Core.Validators;

namespace HaritaLead.Desktop.ViewModels;

public sealed partial class LicenseActivationViewModel : ObservableObject
{
    private readonly ILicenseClient _licenseClient;
    private readonly IPlaywrightBrowserManager _browserManager;
    private readonly ISettingsStore _settingsStore;
    private readonly IValidator<LicenseActivationInput> _validator;

    [ObservableProperty] private string _licenseKeyInput = string.Empty;
    /// <summary>
    /// Default shown until InitializeAsync overwrites it with the LicenseServerUrl from the
    /// settings store.
    /// </summary>
    [ObservableProperty] private string _serverUrl = "https://license.example";
    [ObservableProperty] private string _hwidDisplayCode = "-";
    [ObservableProperty] private bool _showAdvancedServerSettings;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string _browserStatusText = "Chromium motoru kontrol ediliyor...";
    [ObservableProperty] private string _browserBadgeText = "Kontrol Ediliyor";
    [ObservableProperty] private bool _isBrowserReady;
    /// <summary>
    /// Progress bar value set in fixed steps rather than from real download progress: 0, 25 or 30
    /// when an install starts, 80 once a progress message mentions verification, 100 on success.
    /// </summary>
    [ObservableProperty] private int _browserSetupPercent;
    [ObservableProperty] private bool _isDemoHintVisible;

    /// <summary>
    /// Raised only after the server reports a licensed state, and also when the follow-up browser
    /// install fails.
    /// </summary>
    public event EventHandler? ActivationSucceeded;

    public LicenseActivationViewModel(
        ILicenseClient licenseClient,
        IPlaywrightBrowserManager browserManager,
        ISettingsStore settingsStore,
        IHwidCollector hwidCollector,
        IValidator<LicenseActivationInput> validator)
    {
        _licenseClient = licenseClient;
        _browserManager = browserManager;
        _settingsStore = settingsStore;
        _validator = validator;

        // The hardware snapshot is collected once, at construction, and only its display code is
        // kept.
        var snapshot = hwidCollector.Collect();
        HwidDisplayCode = snapshot.DisplayCode;
    }

    public async Task InitializeAsync()
    {
        var settings = await _settingsStore.LoadAsync();
        ServerUrl = settings.LicenseServerUrl;

        // Synchronous status check; the badge and percent below reflect it until an install
        // command runs.
        var status = _browserManager.GetStatus();
        if (status.IsInstalled)
        {
            IsBrowserReady = true;
            BrowserBadgeText = $"Hazır ({status.VersionLabel})";
            BrowserStatusText = "İlk Kurulum Durumu: Otomatik tarayıcı kurulumu tamamlandı (%100)";
            BrowserSetupPercent = 100;
        }
        else
        {
            IsBrowserReady = false;
            BrowserBadgeText = "Kurulum Bekliyor";
            BrowserStatusText = "İlk taramada veya aşağıdaki butonla Chromium otomatik indirilir.";
            BrowserSetupPercent = 0;
        }
    }

    [RelayCommand]
    private void CopyHwid()
    {
        if (!string.IsNullOrWhiteSpace(HwidDisplayCode))
        {
            Clipboard.SetText(HwidDisplayCode);
        }
    }

    [RelayCommand]
    private void ToggleAdvanced()
    {
        ShowAdvancedServerSettings = !ShowAdvancedServerSettings;
    }

    [RelayCommand]
    private async Task InstallBrowserAsync()
    {
        // Guards against a second install or an install during activation.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        BrowserBadgeText = "İndiriliyor...";
        BrowserSetupPercent = 25;

        try
        {
            // Progress<T> posts callbacks to the context it was created on, so these UI-bound
            // property updates run on the dispatcher thread. The percent jumps to 80 only when a
            // message contains "doğrulanıyor", compared case-insensitively.
            var progress = new Progress<string>(msg =>
            {
                BrowserStatusText = msg;
                if (msg.Contains("doğrulanıyor", StringComparison.OrdinalIgnoreCase))
                {
                    BrowserSetupPercent = 80;
                }
            });

            var result = await _browserManager.EnsureInstalledAsync(progress);

            // Success needs both a success flag and a non-null value, since the version label is
            // read from the value.
            if (result.IsSuccess && result.Value is not null)
            {
                IsBrowserReady = true;
                BrowserBadgeText = $"Hazır ({result.Value.VersionLabel})";
                BrowserSetupPercent = 100;
            }
            else
            {
                // On failure IsBrowserReady keeps its previous value; only the error, badge and
                // percent change.
                ErrorMessage = result.Error;
                BrowserBadgeText = "Hata";
                BrowserSetupPercent = 0;
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ActivateAsync()
    {
        if (IsBusy)
        {
            return;
        }

        ErrorMessage = null;

        // The normalized key is written back so the user sees exactly what is validated and sent.
        var normalizedKey = Core.Domain.LicenseKeyNormalizer.Normalize(LicenseKeyInput);
        LicenseKeyInput = normalizedKey;

        var input = new LicenseActivationInput(normalizedKey, ServerUrl);
        // Validation runs before IsBusy is set, and all error messages are joined with single
        // spaces into one line.
        var validation = await _validator.ValidateAsync(input);
        if (!validation.IsValid)
        {
            ErrorMessage = string.Join(" ", validation.Errors.Select(e => e.ErrorMessage));
            return;
        }

        IsBusy = true;
        try
        {
            var state = await _licenseClient.ActivateAsync(normalizedKey, ServerUrl);
            if (!state.IsLicensed)
            {
                ErrorMessage = state.Message;
                return;
            }

            // A failed install does not block activation: IsBrowserReady stays false, no error is
            // shown, and ActivationSucceeded is still raised.
            if (!IsBrowserReady)
            {
                BrowserBadgeText = "İndiriliyor...";
                // This path starts at 30 and has no 80 step, since its progress handler only
                // updates the status text.
                BrowserSetupPercent = 30;
                var browserResult = await _browserManager.EnsureInstalledAsync(
                    new Progress<string>(msg => BrowserStatusText = msg));

                if (!browserResult.IsSuccess)
                {
                    IsBrowserReady = false;
                }
                else
                {
                    IsBrowserReady = true;
                    BrowserSetupPercent = 100;
                }
            }

            ActivationSucceeded?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // Catches exceptions from the license call, the browser install and
            // ActivationSucceeded handlers alike, all reported as activation errors.
            ErrorMessage = $"Aktivasyon hatası: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
