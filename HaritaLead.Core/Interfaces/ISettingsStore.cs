/*
 * Loads and saves the typed settings model. It also reads, writes and deletes raw key-value
 * settings, with a protected flag on writes.
 */
using HaritaLead.Core.Models;

namespace HaritaLead.Core.Interfaces;

public interface ISettingsStore
{
    Task<AppSettingsModel> LoadAsync(CancellationToken ct = default);

    Task SaveAsync(AppSettingsModel settings, CancellationToken ct = default);

    Task<string?> GetRawSettingAsync(string key, CancellationToken ct = default);

    Task SetRawSettingAsync(string key, string? value, bool isProtected, CancellationToken ct = default);

    Task DeleteSettingAsync(string key, CancellationToken ct = default);
}
