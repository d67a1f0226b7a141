/*
 * Stores a signed license lease as JSON under one settings key and a separate last-seen timestamp
 * under another. The timestamp only moves forward. GetAsync returns the lease with the later of
 * the two last-seen values. SaveAsync writes the lease and then advances the timestamp.
 * UpdateLastSeenAsync can move the timestamp forward on its own without rewriting the lease.
 * ClearAsync deletes both keys so no stale last-seen value outlives the lease.
 */
using System.Globalization;
using System.Text.Json;
using HaritaLead.Core.Interfaces;
using HaritaLead.Core.Models;

namespace HaritaLead.Infrastructure.Licensing;

public sealed class LocalLeaseCache : ILocalLeaseStore
{
    private ISettingsStore _settingsStore;

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private const string LeaseSettingKey = "license.lease.v1";

    private const string LastSeenWatermarkKey = "license.last_seen_utc.v1";

    public LocalLeaseCache(ISettingsStore settingsStore)
    {
        _settingsStore = settingsStore;
    }

    public async Task<CachedLease?> GetAsync(CancellationToken ct = default)
    {
        string json = await _settingsStore.GetRawSettingAsync(LeaseSettingKey, ct);
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }
        try
        {
            // Any deserialization or date-parse exception inside this try returns null, so a
            // corrupted entry reads as if no lease were stored.
            CachedLease lease = JsonSerializer.Deserialize<CachedLease>(json, JsonOptions);
            if (lease == null)
            {
                return null;
            }
            // The separate timestamp can be newer than the lease's own field because
            // UpdateLastSeenAsync writes it alone; for example, a lease holding 10:00 and a stored
            // timestamp of 12:00 returns the lease carrying 12:00.
            if (DateTime.TryParse(await _settingsStore.GetRawSettingAsync(LastSeenWatermarkKey, ct), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dateTime) && dateTime > lease.LastSeenUtc)
            {
                lease = lease with
                {
                    LastSeenUtc = dateTime.ToUniversalTime()
                };
            }
            return lease;
        }
        catch
        {
            return null;
        }
    }

    public async Task SaveAsync(CachedLease lease, CancellationToken ct = default)
    {
        string json = JsonSerializer.Serialize(lease, JsonOptions);
        await _settingsStore.SetRawSettingAsync(LeaseSettingKey, json, true, ct);
        // Routing through UpdateLastSeenAsync means saving a lease whose LastSeenUtc is older than
        // the stored timestamp leaves the timestamp where it was.
        await UpdateLastSeenAsync(lease.LastSeenUtc, ct);
    }

    public async Task UpdateLastSeenAsync(DateTime utcNow, CancellationToken ct = default)
    {
        // If the stored value is later than utcNow nothing is written; for example, stored 12:00
        // and utcNow 11:00 keeps 12:00. A missing or unparsable stored value lets the write go
        // ahead.
        if (DateTime.TryParse(await _settingsStore.GetRawSettingAsync(LastSeenWatermarkKey, ct), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dateTime))
        {
            DateTime lastSeen = DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
            if (utcNow < lastSeen)
            {
                return;
            }
        }
        await _settingsStore.SetRawSettingAsync(LastSeenWatermarkKey, utcNow.ToUniversalTime().ToString("O"), true, ct);
    }

    public async Task ClearAsync(CancellationToken ct = default)
    {
        await _settingsStore.DeleteSettingAsync(LeaseSettingKey, ct);
        await _settingsStore.DeleteSettingAsync(LastSeenWatermarkKey, ct);
    }
}
