/*
 * Exercises IJobRepository's lead queries and job history, each test on a fresh SQLite database
 * from TestServices. Rows are seeded through JobSeed. QueryBusinessesAsync is then checked for
 * filter presets, Turkish-aware search, each sort key, paging and per-job statistics, and
 * GetAllJobsAsync and DeleteJobAsync for history search and removal.
 */
using HaritaLead.Core.Enums;
using HaritaLead.Core.Interfaces;
using HaritaLead.Core.Models;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace HaritaLead.Tests;

public class ResultsAndHistoryTests
{
    [Fact]
    public async Task Results_table_filters_searches_sorts_pages_and_counts_one_job()
    {
        await using var services = await TestServices.CreateAsync();
        var repo = services.Get<IJobRepository>();
        var job = await JobSeed.JobAsync(repo);
        await JobSeed.AddAsync(repo, job, "Ekin Çiçek Evi", "0532 111 22 33", rating: 3.5m, reviews: 10);            // skor 90
        await JobSeed.AddAsync(repo, job, "Berber Ali", "0216 333 44 55", "https://berberali.com.tr", 4.8m, 5);     // 35
        var zeynep = await JobSeed.AddAsync(repo, job, "Kuaför Zeynep", "0555 222 33 44", "https://zeynep.com.tr", 3.9m, 50);
        await repo.ApplyEnrichmentAsync(zeynep.Id, new WebsiteEnrichmentResult(true, "info@zeynep.com.tr", null, null, null, null)); // 60
        await JobSeed.AddAsync(repo, job, "Ayna Salon");                                                             // 50
        var other = await JobSeed.JobAsync(repo, "berber");
        // None of these 25 rows may appear in the first job's lists, so every query stays scoped
        // to one job ID.
        for (var i = 0; i < 25; i++) await JobSeed.AddAsync(repo, other, $"Dolgu {i:00}");

        // Runs one query on the first job and returns only the names, in result order.
        async Task<string[]> Names(ExportFilterPreset filter = ExportFilterPreset.All, string? search = null, string sort = "score_desc") =>
            (await repo.QueryBusinessesAsync(new LeadFilterCriteria(job.Id, filter, search, sort))).Items.Select(b => b.Name).ToArray();

        Assert.Equal(["Ekin Çiçek Evi", "Ayna Salon"], await Names(ExportFilterPreset.NoWebsiteOnly));
        Assert.Equal(["Ekin Çiçek Evi", "Kuaför Zeynep"], await Names(ExportFilterPreset.MobileOnly));
        Assert.Equal(["Ekin Çiçek Evi", "Kuaför Zeynep", "Berber Ali"], await Names(ExportFilterPreset.LowRatingOrReviews));
        Assert.Equal(["Kuaför Zeynep"], await Names(ExportFilterPreset.EnrichedOnly));
        Assert.Equal(["Ekin Çiçek Evi"], await Names(search: "çiçek"));
        // The uppercase 'EKİN ÇİÇEK' must still match, so search folds case by Turkish rules.
        Assert.Equal(["Ekin Çiçek Evi"], await Names(search: "EKİN ÇİÇEK"));
        // The keys ScannerViewModel.SortOptions sends.
        Assert.Equal(["Ekin Çiçek Evi", "Kuaför Zeynep", "Ayna Salon", "Berber Ali"], await Names(sort: "score_desc"));
        // Both businesses without a website come first, and each group keeps score order: 90
        // before 50, then 60 before 35.
        Assert.Equal(["Ekin Çiçek Evi", "Ayna Salon", "Kuaför Zeynep", "Berber Ali"], await Names(sort: "no_website_first"));
        // The business seeded without a rating comes last in both rating orders.
        Assert.Equal(["Ekin Çiçek Evi", "Kuaför Zeynep", "Berber Ali", "Ayna Salon"], await Names(sort: "rating_asc"));
        Assert.Equal(["Berber Ali", "Kuaför Zeynep", "Ekin Çiçek Evi", "Ayna Salon"], await Names(sort: "rating_desc"));
        Assert.Equal(["Ayna Salon", "Berber Ali", "Ekin Çiçek Evi", "Kuaför Zeynep"], await Names(sort: "name_asc"));
        Assert.Equal(["Ayna Salon", "Kuaför Zeynep", "Berber Ali", "Ekin Çiçek Evi"], await Names(sort: "newest"));

        var filtered = await repo.QueryBusinessesAsync(new LeadFilterCriteria(job.Id, ExportFilterPreset.EnrichedOnly));
        // The filter keeps one row, yet the expected snapshot includes 4, the job's full business
        // count. Stats therefore describe the whole job rather than the filtered items.
        Assert.Equal(new JobStatsSnapshot(job.Id, ScrapeJobStatus.Pending, 1, 0, 4, 2, 2, 1, 3), filtered.Stats);
        // Page is 1-based: page 2 of size 20 over 25 rows holds the last five, numbers 20 to 24.
        // TotalMatchingCount still reports all 25.
        var page2 = await repo.QueryBusinessesAsync(new LeadFilterCriteria(other.Id, SortBy: "name_asc", Page: 2, PageSize: 20));
        Assert.Equal(25, page2.TotalMatchingCount);
        Assert.Equal(Enumerable.Range(20, 5).Select(i => $"Dolgu {i}"), page2.Items.Select(b => b.Name));
    }

    [Fact]
    public async Task History_search_finds_a_job_by_its_district_and_delete_removes_it_with_its_rows()
    {
        await using var services = await TestServices.CreateAsync();
        var repo = services.Get<IJobRepository>();
        var kadikoy = await JobSeed.JobAsync(repo);
        await JobSeed.AddAsync(repo, kadikoy, "Ekin Çiçek Evi", "0532 111 22 33");
        var cankaya = await JobSeed.JobAsync(repo, "berber", "Ankara", "Çankaya");
        await JobSeed.AddAsync(repo, cankaya, "Berber Ali", "0312 333 44 55");

        // The job created later is listed first.
        Assert.Equal([cankaya.Id, kadikoy.Id], (await repo.GetAllJobsAsync()).Select(j => j.Id));
        Assert.Equal([kadikoy.Id], (await repo.GetAllJobsAsync("kadıköy")).Select(j => j.Id));
        Assert.Equal([cankaya.Id], (await repo.GetAllJobsAsync("ÇANKAYA")).Select(j => j.Id));
        // The seeded job has one pending sub-query, which must vanish along with the job.
        Assert.Single(await repo.GetPendingSubQueriesForResumeAsync(kadikoy.Id));

        await repo.DeleteJobAsync(kadikoy.Id);

        Assert.Null(await repo.GetJobAsync(kadikoy.Id));
        Assert.Empty(await repo.GetPendingSubQueriesForResumeAsync(kadikoy.Id));
        // A place that a scan still reports for the deleted job is not stored, and the caller is told so.
        await Assert.ThrowsAsync<DbUpdateException>(() => JobSeed.AddAsync(repo, kadikoy, "Geç Gelen Kayıt"));
        var stats = await repo.GetDatabaseStatsAsync();
        Assert.Equal((1, 1), (stats.TotalJobs, stats.TotalBusinesses));
    }
}
