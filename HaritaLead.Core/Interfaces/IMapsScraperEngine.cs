/*
 * Scrapes one grid query at a given speed and hands each discovered place to an awaited async
 * callback, returning a count.
 */
using HaritaLead.Core.Enums;
using HaritaLead.Core.Models;

namespace HaritaLead.Core.Interfaces;

public interface IMapsScraperEngine
{
    Task<int> ScrapeQueryAsync(
        GridQueryItem query,
        ScrapeSpeedProfile speedProfile,
        AppSettingsModel settings,
        Func<RawMapPlaceItem, CancellationToken, Task> onPlaceDiscovered,
        CancellationToken ct = default);
}
