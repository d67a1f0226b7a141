using HaritaLead.Core.Enums;
using HaritaLead.Core.Interfaces;
using HaritaLead.Core.Models;

namespace HaritaLead.Tests;

/// <summary>
/// Fills the temporary database through IJobRepository, as a scan does.
/// </summary>
internal static class JobSeed
{
    public static Task<ScrapeJob> JobAsync(IJobRepository repo, string keyword = "kuaför", string province = "İstanbul", string district = "Kadıköy") =>
        repo.CreateJobAsync(
            new SearchRequest(keyword, [new LocationSelection(province, [district])], "", ScrapeSpeedProfile.Balanced, true, false),
            [new GridQueryItem(1, keyword, province, district, $"{keyword} {district} {province}")]);

    public static async Task<ExtractedBusiness> AddAsync(IJobRepository repo, ScrapeJob job, string name, string? phone = null,
        string? website = null, decimal? rating = null, int? reviews = null, string mapsUrl = "https://maps.example/place")
    {
        var place = new RawMapPlaceItem(null, name, "Kuaför", "Moda Cd. No:1", phone, website, rating, reviews, "OPERATIONAL", mapsUrl, null, null);
        return (await repo.UpsertBusinessAsync(job.Id, null, "İstanbul", "Kadıköy", place)).Business!;
    }
}
