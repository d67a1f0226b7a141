/*
 * Storage for scrape jobs and their grid sub-queries, the businesses extracted from them,
 * enrichment results, statistics, export queries and backups. A job is created together with its
 * query list. Each sub-query is marked started and then completed with a status, a found count and
 * an error. Discovered places are upserted per job, and the returned flag tells a new record from
 * an update. Businesses still needing enrichment are fetched and their enrichment results applied.
 */
using HaritaLead.Core.Common;
using HaritaLead.Core.Enums;
using HaritaLead.Core.Models;

namespace HaritaLead.Core.Interfaces;

public interface IJobRepository
{
    Task InitializeDatabaseAsync(CancellationToken ct = default);

    Task<ScrapeJob> CreateJobAsync(
        SearchRequest request,
        IReadOnlyList<GridQueryItem> queries,
        CancellationToken ct = default);

    Task<ScrapeJob?> GetJobAsync(Guid jobId, CancellationToken ct = default);

    Task<IReadOnlyList<ScrapeJob>> GetAllJobsAsync(string? search = null, CancellationToken ct = default);

    Task<IReadOnlyList<ScrapeSubQuery>> GetPendingSubQueriesForResumeAsync(Guid jobId, CancellationToken ct = default);

    Task MarkSubQueryStartedAsync(Guid subQueryId, CancellationToken ct = default);

    /// <summary>
    /// The status is passed in, so Failed or Skipped are recorded through this same call as
    /// Completed.
    /// </summary>
    Task MarkSubQueryCompletedAsync(Guid subQueryId, SubQueryStatus status, int foundCount, string? error, CancellationToken ct = default);

    Task UpdateJobStateAsync(Guid jobId, ScrapeJobStatus status, string? lastError = null, CancellationToken ct = default);

    /// <summary>True = yeni kayıt, false = aynı placeId ile güncellendi.</summary>
    Task<(bool IsNew, ExtractedBusiness? Business)> UpsertBusinessAsync(
        Guid jobId,
        Guid? subQueryId,
        string? provinceName,
        string? districtName,
        RawMapPlaceItem raw,
        CancellationToken ct = default);

    Task<IReadOnlyList<ExtractedBusiness>> GetBusinessesNeedingEnrichmentAsync(Guid jobId, CancellationToken ct = default);

    Task ApplyEnrichmentAsync(Guid businessId, WebsiteEnrichmentResult enrichment, CancellationToken ct = default);

    Task<JobStatsSnapshot> RefreshAndGetJobStatsAsync(Guid jobId, CancellationToken ct = default);

    Task<PagedBusinessesResult> QueryBusinessesAsync(LeadFilterCriteria criteria, CancellationToken ct = default);

    Task<IReadOnlyList<ExtractedBusiness>> GetBusinessesForExportAsync(ExportOptions options, CancellationToken ct = default);

    Task DeleteJobAsync(Guid jobId, CancellationToken ct = default);

    Task<DatabaseStatsInfo> GetDatabaseStatsAsync(CancellationToken ct = default);

    /// <summary>
    /// Failure is reported through the Result rather than thrown.
    /// </summary>
    Task<Result<string>> BackupDatabaseAsync(string destinationPath, CancellationToken ct = default);
}
