/*
 * Stores the cached licence lease locally: read, save, clear, and update its last-seen UTC time.
 */
using HaritaLead.Core.Models;

namespace HaritaLead.Core.Interfaces;

public interface ILocalLeaseStore
{
    Task<CachedLease?> GetAsync(CancellationToken ct = default);

    Task SaveAsync(CachedLease lease, CancellationToken ct = default);

    Task UpdateLastSeenAsync(DateTime utcNow, CancellationToken ct = default);

    Task ClearAsync(CancellationToken ct = default);
}
