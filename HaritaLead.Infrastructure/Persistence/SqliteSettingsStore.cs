/*
 * Persists application settings as rows in app_settings. The whole settings record is stored as
 * one JSON value under a versioned key. The proxy password is stored as a separate protected row:
 * SaveAsync removes it from the record before serialising, and LoadAsync merges it back in, so the
 * JSON row never contains it. Each raw read, write or delete opens its own short-lived context
 * from the factory, so the store keeps no database state between calls.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using HaritaLead.Core.Enums;
using HaritaLead.Core.Interfaces;
using HaritaLead.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace HaritaLead.Infrastructure.Persistence;

/// <summary>
/// Uygulama ayarlarını yerel SQLite üzerinde saklar. Hassas alanlar (proxy şifresi) Windows'ta DPAPI
/// ile korunur, diğer platformlarda base64 olarak saklanır.
/// </summary>
public sealed class SqliteSettingsStore : ISettingsStore
{
    /// <summary>
    /// Web defaults write camelCase property names and match names case-insensitively when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private const string SettingsPayloadKey = "app.settings.v1";
    private const string ProxyPasswordKey = "app.proxy.password";
    private readonly IDbContextFactory<LocalSqliteDbContext> _dbFactory;
    private readonly HaritaLeadOptions _options;

    public SqliteSettingsStore(IDbContextFactory<LocalSqliteDbContext> dbFactory, HaritaLeadOptions options)
    {
        _dbFactory = dbFactory;
        _options = options;
    }

    public async Task<AppSettingsModel> LoadAsync(CancellationToken ct = default)
    {
        var json = await GetRawSettingAsync(SettingsPayloadKey, ct);
        AppSettingsModel? model = null;
        if (!string.IsNullOrWhiteSpace(json))
        {
            // A payload that fails to parse, or has no proxy section, is treated the same as a missing
            // one, so corrupt JSON falls back to defaults instead of throwing.
            try { model = JsonSerializer.Deserialize<AppSettingsModel>(json, JsonOptions); }
            catch { model = null; }
        }
        var defaultExport = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "HaritaLead");
        if (model?.Proxy is null)
        {
            // These defaults are returned when no valid JSON row exists. The password row is not
            // read on this path, so a stored password stays unused until the settings have been
            // saved once.
            return new AppSettingsModel(
                LicenseServerUrl: _options.DefaultLicenseServerUrl,
                DefaultSpeedProfile: ScrapeSpeedProfile.Balanced,
                MaxEnrichmentConcurrency: 4,
                ShowBrowserWindow: false,
                DefaultExportFolder: defaultExport,
                Proxy: new ProxyConfig(false, ProxyProtocol.Http, string.Empty, 8080, null, null));
        }

        // Şifreyi ayrı, şifrelenmiş anahtardan yükle (ana JSON içinde düz metin sızmasın).
        var password = await GetRawSettingAsync(ProxyPasswordKey, ct);

        // Blank strings fall back to the configured server URL or the Documents folder.
        // Concurrency is clamped to 1..8, so a stored 0 loads as 1 and a stored 20 loads as 8. The
        // password comes from the protected row and is null if that row is missing or cannot be
        // unprotected.
        return model with
        {
            LicenseServerUrl = string.IsNullOrWhiteSpace(model.LicenseServerUrl) ? _options.DefaultLicenseServerUrl : model.LicenseServerUrl,
            DefaultExportFolder = string.IsNullOrWhiteSpace(model.DefaultExportFolder) ? defaultExport : model.DefaultExportFolder,
            MaxEnrichmentConcurrency = Math.Clamp(model.MaxEnrichmentConcurrency, 1, 8),
            Proxy = model.Proxy with { Password = password }
        };
    }

    public async Task SaveAsync(AppSettingsModel settings, CancellationToken ct = default)
    {
        // Proxy şifresi ana JSON'a yazılmaz — ayrı, şifrelenmiş anahtarda tutulur.
        var sanitized = settings with { MaxEnrichmentConcurrency = Math.Clamp(settings.MaxEnrichmentConcurrency, 1, 8), Proxy = settings.Proxy with { Password = null } };
        var json = JsonSerializer.Serialize(sanitized, JsonOptions);
        await SetRawSettingAsync(SettingsPayloadKey, json, isProtected: false, ct);

        // A null password and an empty password are handled alike: both delete the stored row.
        if (!string.IsNullOrEmpty(settings.Proxy.Password))
        {
            await SetRawSettingAsync(ProxyPasswordKey, settings.Proxy.Password, isProtected: true, ct);
        }
        else
        {
            // Şifre boşaltıldıysa kayıtlı şifreyi de sil.
            await DeleteSettingAsync(ProxyPasswordKey, ct);
        }
    }

    public async Task<string?> GetRawSettingAsync(string key, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // The row is only read, so it is not tracked. A protected value that fails to unprotect
        // comes back as null, exactly as if the row were missing.
        var item = await db.AppSettings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == key, ct);
        if (item is null) return null;
        return item.IsProtected ? UnprotectValue(item.Value) : item.Value;
    }

    public async Task SetRawSettingAsync(string key, string value, bool isProtected, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var storedValue = isProtected ? ProtectValue(value) : value;
        // Works as an upsert on the primary key. IsProtected is overwritten on every write, so the
        // same key can switch between a plain and a protected value.
        var existing = await db.AppSettings.FirstOrDefaultAsync(s => s.Key == key, ct);
        if (existing is null)
        {
            db.AppSettings.Add(new AppSetting { Key = key, Value = storedValue, IsProtected = isProtected, UpdatedAtUtc = DateTime.UtcNow });
        }
        else
        {
            existing.Value = storedValue;
            existing.IsProtected = isProtected;
            existing.UpdatedAtUtc = DateTime.UtcNow;
        }
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteSettingAsync(string key, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var item = await db.AppSettings.FirstOrDefaultAsync(s => s.Key == key, ct);
        // Deleting a key that does not exist does nothing and does not call SaveChanges.
        if (item is not null)
        {
            db.AppSettings.Remove(item);
            await db.SaveChangesAsync(ct);
        }
    }

    private static string ProtectValue(string plainText)
    {
        var bytes = Encoding.UTF8.GetBytes(plainText);
#pragma warning disable CA1416
        if (OperatingSystem.IsWindows())
        {
            // CurrentUser scope ties the protected bytes to the current Windows user account, so
            // another account cannot unprotect them. Base64 turns the bytes into text that fits
            // the string column.
            var protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(protectedBytes);
        }
#pragma warning restore CA1416
        // Geliştirme / yedek — production'da Windows DPAPI beklenir.
        return Convert.ToBase64String(bytes);
    }

    private static string? UnprotectValue(string cipherBase64)
    {
        try
        {
            var bytes = Convert.FromBase64String(cipherBase64);
#pragma warning disable CA1416
            if (OperatingSystem.IsWindows())
            {
                var clear = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(clear);
            }
#pragma warning restore CA1416
            return Encoding.UTF8.GetString(bytes);
        }
        catch { return null; }
    }
}
