/*
 * Stores and reads scrape jobs, their sub-queries and the businesses found for them in a local
 * SQLite database through Entity Framework Core. Each public method opens its own short-lived
 * context from the factory, so no tracked state is carried between calls. A job is created
 * together with all its sub-queries in one save. Workers then mark sub-queries running and
 * finished, upsert each found business by a per-job dedup key and apply website enrichment,
 * rescoring a business whenever it changes. Finishing a sub-query refreshes the job's counters,
 * and the query, export, stats and backup methods read the same tables.
 */
using HaritaLead.Core.Common;
using HaritaLead.Core.Domain;
using HaritaLead.Core.Enums;
using HaritaLead.Core.Interfaces;
using HaritaLead.Core.Models;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace HaritaLead.Infrastructure.Persistence;

public sealed class JobRepository : IJobRepository
{
    /// <summary>
    /// Every method creates and disposes its own context from this factory, so one call's change
    /// tracking never leaks into another.
    /// </summary>
    private readonly IDbContextFactory<LocalSqliteDbContext> _dbFactory;
    private readonly HaritaLeadOptions _options;
    /// <summary>
    /// Web defaults plus relaxed escaping leave non-ASCII characters unescaped in the stored
    /// keyword and location JSON. The job search runs a plain substring match over that raw JSON
    /// text, so escaped characters there would not match a typed search term.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public JobRepository(IDbContextFactory<LocalSqliteDbContext> dbFactory, HaritaLeadOptions options)
    {
        _dbFactory = dbFactory;
        _options = options;
    }

    public async Task InitializeDatabaseAsync(CancellationToken ct = default)
    {
        // For a bare file name the directory is empty and creation is skipped, so the database
        // file is then resolved against the working directory.
        string dir = Path.GetDirectoryName(_options.DatabasePath)!;
        if (!string.IsNullOrWhiteSpace(dir))
        {
            Directory.CreateDirectory(dir);
        }

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // EnsureCreated builds the schema only when the database does not exist yet; it does not
        // change the tables of an existing file.
        await db.Database.EnsureCreatedAsync(ct);
    }

    public async Task<ScrapeJob> CreateJobAsync(SearchRequest request, IReadOnlyList<GridQueryItem> queries, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        // A blank custom title falls back to one built from the first keyword and first location.
        string title = !string.IsNullOrWhiteSpace(request.CustomTitle)
            ? request.CustomTitle.Trim()
            : BuildDefaultJobTitle(request);

        var now = DateTime.UtcNow;
        // Version 7 GUIDs are time-ordered, so ids created later sort after earlier ones.
        var job = new ScrapeJob
        {
            Id = Guid.CreateVersion7(),
            Title = title,
            KeywordsJson = JsonSerializer.Serialize(
                GridQueryGenerator.ParseCommaOrLineTokens(request.KeywordsRaw), JsonOptions),
            LocationsJson = JsonSerializer.Serialize(request.Locations, JsonOptions),
            CustomSubregions = string.IsNullOrWhiteSpace(request.CustomSubregions)
                ? null
                : request.CustomSubregions.Trim(),
            SpeedProfile = request.SpeedProfile,
            EnrichWebsites = request.EnrichWebsites,
            HighlightNoWebsite = request.HighlightNoWebsite,
            Status = ScrapeJobStatus.Pending,
            TotalQueries = queries.Count,
            CompletedQueries = 0,
            CreatedAtUtc = now,
            UpdatedAtUtc = now
        };

        // TotalQueries was taken from the same list, so the job's total always equals the number
        // of sub-queries added here.
        foreach (var query in queries)
        {
            job.SubQueries.Add(new ScrapeSubQuery
            {
                Id = Guid.CreateVersion7(),
                JobId = job.Id,
                SequenceOrder = query.SequenceOrder,
                Keyword = query.Keyword,
                ProvinceName = query.ProvinceName,
                DistrictName = query.DistrictName,
                QueryText = query.QueryText,
                Status = SubQueryStatus.Pending
            });
        }

        // Adding only the job also inserts every sub-query attached to its collection, all in a
        // single SaveChanges.
        db.ScrapeJobs.Add(job);
        await db.SaveChangesAsync(ct);

        return job;
    }

    public async Task<ScrapeJob?> GetJobAsync(Guid jobId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.ScrapeJobs
            .AsNoTracking()
            .FirstOrDefaultAsync(j => j.Id == jobId, ct);
    }

    public async Task<IReadOnlyList<ScrapeJob>> GetAllJobsAsync(string? search = null, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        var query = db.ScrapeJobs.AsNoTracking().AsQueryable();

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The term is lowered in .NET with the given culture, while the columns are lowered
            // inside the database query, so the two sides are not lowered by the same code.
            string term = search.Trim().ToLower(TurkeyTimeHelper.TrCulture);
            query = query.Where(j =>
                j.Title.ToLower().Contains(term) ||
                j.KeywordsJson.ToLower().Contains(term) ||
                j.LocationsJson.ToLower().Contains(term));
        }

        return await query.OrderByDescending(j => j.CreatedAtUtc).ToListAsync(ct);
    }

    public async Task<IReadOnlyList<ScrapeSubQuery>> GetPendingSubQueriesForResumeAsync(Guid jobId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        // Sub-queries left Running when a previous run stopped are put back to Pending, with their
        // start time cleared, so they are picked up again below.
        var stuckInProgress = await db.ScrapeSubQueries
            .Where(q => q.JobId == jobId && q.Status == SubQueryStatus.Running)
            .ToListAsync(ct);

        if (stuckInProgress.Count > 0)
        {
            foreach (var q in stuckInProgress)
            {
                q.Status = SubQueryStatus.Pending;
                q.StartedAtUtc = null;
            }

            await db.SaveChangesAsync(ct);
        }

        // Only Pending and Failed rows are returned for the resume, so Completed and Skipped
        // sub-queries are never run twice. The rows come back in their original sequence order.
        return await db.ScrapeSubQueries
            .AsNoTracking()
            .Where(q => q.JobId == jobId && (q.Status == SubQueryStatus.Pending || q.Status == SubQueryStatus.Failed))
            .OrderBy(q => q.SequenceOrder)
            .ToListAsync(ct);
    }

    public async Task MarkSubQueryStartedAsync(Guid subQueryId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var entity = await db.ScrapeSubQueries.FirstOrDefaultAsync(q => q.Id == subQueryId, ct);
        if (entity is null)
            return;

        entity.Status = SubQueryStatus.Running;
        entity.StartedAtUtc = DateTime.UtcNow;
        // A retried sub-query starts with its previous error cleared.
        entity.ErrorMessage = null;
        await db.SaveChangesAsync(ct);
    }

    public async Task MarkSubQueryCompletedAsync(
        Guid subQueryId,
        SubQueryStatus status,
        int foundCount,
        string? error,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var entity = await db.ScrapeSubQueries.FirstOrDefaultAsync(q => q.Id == subQueryId, ct);
        if (entity is null)
            return;

        entity.Status = status;
        entity.FoundCount = foundCount;
        entity.CompletedAtUtc = DateTime.UtcNow;
        entity.ErrorMessage = error;
        await db.SaveChangesAsync(ct);

        // Reuses this context to recount the parent job's counters right after the sub-query's new
        // status has been saved.
        await RefreshAndGetJobStatsInternalAsync(db, entity.JobId, ct);
    }

    public async Task UpdateJobStateAsync(Guid jobId, ScrapeJobStatus status, string? lastError = null, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var job = await db.ScrapeJobs.FirstOrDefaultAsync(j => j.Id == jobId, ct);
        if (job is null)
            return;

        job.Status = status;
        // LastError is overwritten on every call, so passing no error clears an earlier one.
        job.LastError = lastError;
        job.UpdatedAtUtc = DateTime.UtcNow;

        // The completion time is stamped only the first time the job reaches Completed; repeated
        // Completed updates keep the original time.
        if (status == ScrapeJobStatus.Completed && job.CompletedAtUtc is null)
        {
            job.CompletedAtUtc = DateTime.UtcNow;
        }

        await db.SaveChangesAsync(ct);
    }

    public async Task<(bool IsNew, ExtractedBusiness Business)> UpsertBusinessAsync(
        Guid jobId,
        Guid? subQueryId,
        string provinceName,
        string districtName,
        RawMapPlaceItem raw,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        // When the raw item has no place id, one is taken from the maps URL if it contains one.
        string? placeId = string.IsNullOrWhiteSpace(raw.PlaceId)
            ? BusinessDedupKeyBuilder.ExtractPlaceIdFromMapsUrl(raw.MapsUrl)
            : raw.PlaceId.Trim();

        var normalizedPhone = PhoneNormalizerTr.Normalize(raw.PhoneRaw);
        // Businesses are matched within one job only; the same key under another job is a separate
        // row.
        string dedupKey = BusinessDedupKeyBuilder.Build(
            placeId,
            raw.Name,
            normalizedPhone.CanonicalDigits,
            raw.Address,
            provinceName,
            districtName);

        // A whitespace-only website counts as no website.
        string? website = string.IsNullOrWhiteSpace(raw.Website) ? null : raw.Website.Trim();
        bool hasWebsite = !string.IsNullOrWhiteSpace(website);

        var existing = await db.ExtractedBusinesses.FirstOrDefaultAsync(
            b => b.JobId == jobId && b.DedupKey == dedupKey,
            ct);

        // A repeat sighting only fills fields that are still empty on the stored row; it never
        // overwrites data that is already there, and the result reports IsNew as false.
        if (existing is not null)
        {
            bool changed = false;

            if (string.IsNullOrWhiteSpace(existing.PlaceId) && !string.IsNullOrWhiteSpace(placeId))
            {
                existing.PlaceId = placeId;
                changed = true;
            }

            // The phone is replaced only when the stored row has no normalized phone and the new
            // number normalizes as valid.
            if (string.IsNullOrWhiteSpace(existing.PhoneNormalized) && normalizedPhone.IsValid)
            {
                existing.PhoneRaw = raw.PhoneRaw;
                existing.PhoneNormalized = normalizedPhone.DisplayFormatted;
                existing.PhoneType = normalizedPhone.PhoneType;
                existing.IsMobile = normalizedPhone.IsMobile;
                existing.WhatsAppNumber = normalizedPhone.WhatsAppNumber;
                existing.WhatsAppLink ??= normalizedPhone.WhatsAppUrl;
                changed = true;
            }

            if (!existing.HasWebsite && hasWebsite)
            {
                existing.Website = website;
                existing.HasWebsite = true;
                changed = true;
            }

            if (existing.Rating is null && raw.Rating is not null)
            {
                existing.Rating = raw.Rating;
                changed = true;
            }

            if (existing.ReviewCount is null && raw.ReviewCount is not null)
            {
                existing.ReviewCount = raw.ReviewCount;
                changed = true;
            }

            // The score is recomputed and saved only when a field was actually filled, so a
            // duplicate that adds nothing causes no write.
            if (changed)
            {
                var (score, tier) = LeadScorer.Evaluate(existing);
                existing.LeadScore = score;
                existing.LeadTier = tier;
                await db.SaveChangesAsync(ct);
            }

            return (false, existing);
        }

        var entity = new ExtractedBusiness
        {
            Id = Guid.CreateVersion7(),
            JobId = jobId,
            SubQueryId = subQueryId,
            PlaceId = placeId,
            DedupKey = dedupKey,
            Name = raw.Name.Trim(),
            Category = string.IsNullOrWhiteSpace(raw.Category) ? null : raw.Category.Trim(),
            City = provinceName.Trim(),
            District = districtName.Trim(),
            Address = string.IsNullOrWhiteSpace(raw.Address) ? null : raw.Address.Trim(),
            PhoneRaw = string.IsNullOrWhiteSpace(raw.PhoneRaw) ? null : raw.PhoneRaw.Trim(),
            PhoneNormalized = normalizedPhone.DisplayFormatted ?? raw.PhoneRaw?.Trim(),
            PhoneType = normalizedPhone.PhoneType,
            IsMobile = normalizedPhone.IsMobile,
            WhatsAppNumber = normalizedPhone.WhatsAppNumber,
            WhatsAppLink = normalizedPhone.WhatsAppUrl,
            Website = website,
            HasWebsite = hasWebsite,
            Rating = raw.Rating,
            ReviewCount = raw.ReviewCount,
            BusinessStatus = string.IsNullOrWhiteSpace(raw.BusinessStatus) ? null : raw.BusinessStatus.Trim(),
            MapsUrl = string.IsNullOrWhiteSpace(raw.MapsUrl) ? null : raw.MapsUrl.Trim(),
            Latitude = raw.Latitude,
            Longitude = raw.Longitude,
            IsEnriched = false,
            ScrapedAtUtc = DateTime.UtcNow
        };

        var (initialScore, initialTier) = LeadScorer.Evaluate(entity);
        entity.LeadScore = initialScore;
        entity.LeadTier = initialTier;

        db.ExtractedBusinesses.Add(entity);

        try
        {
            // Without a conflict this returns IsNew as true. If the save fails but no row with
            // this job and key exists afterwards, the original exception is rethrown.
            await db.SaveChangesAsync(ct);
            return (true, entity);
        }
        catch (DbUpdateException)
        {
            // Another worker may have inserted the same business concurrently.
            db.Entry(entity).State = EntityState.Detached;
            // The entity is detached before the lookup, so the failed insert is not retried by a
            // later save on this context.
            var race = await db.ExtractedBusinesses.AsNoTracking()
                .FirstOrDefaultAsync(b => b.JobId == jobId && b.DedupKey == dedupKey, ct);
            if (race is null) throw;
            return (false, race);
        }
    }

    public async Task<IReadOnlyList<ExtractedBusiness>> GetBusinessesNeedingEnrichmentAsync(Guid jobId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Only businesses that have a website and were never enriched are returned, highest lead
        // score first, so the most promising ones are enriched first.
        return await db.ExtractedBusinesses
            .AsNoTracking()
            .Where(b => b.JobId == jobId && b.HasWebsite && !b.IsEnriched && b.Website != null)
            .OrderByDescending(b => b.LeadScore)
            .ToListAsync(ct);
    }

    public async Task ApplyEnrichmentAsync(Guid businessId, WebsiteEnrichmentResult enrichment, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var entity = await db.ExtractedBusinesses.FirstOrDefaultAsync(b => b.Id == businessId, ct);
        if (entity is null)
            return;

        // The row is marked enriched even when enrichment failed, so it drops out of the
        // enrichment list above and is not retried.
        entity.IsEnriched = true;
        entity.EnrichedAtUtc = DateTime.UtcNow;

        if (enrichment.Succeeded)
        {
            // Each contact field is filled only when it is still null, so values already stored
            // are kept.
            entity.Email ??= enrichment.Email;
            entity.InstagramUrl ??= enrichment.InstagramUrl;
            entity.FacebookUrl ??= enrichment.FacebookUrl;
            entity.LinkedInUrl ??= enrichment.LinkedInUrl;
            // Unlike the fields above, the WhatsApp link is also replaced when it holds only
            // whitespace.
            if (string.IsNullOrWhiteSpace(entity.WhatsAppLink) && !string.IsNullOrWhiteSpace(enrichment.WhatsAppLink))
            {
                entity.WhatsAppLink = enrichment.WhatsAppLink;
            }

            entity.EnrichmentError = null;
        }
        else
        {
            entity.EnrichmentError = enrichment.ErrorMessage;
        }

        // Every enrichment is rescored, because a new email or social link can change the lead
        // score.
        var (score, tier) = LeadScorer.Evaluate(entity);
        entity.LeadScore = score;
        entity.LeadTier = tier;

        await db.SaveChangesAsync(ct);
    }

    public async Task<JobStatsSnapshot> RefreshAndGetJobStatsAsync(Guid jobId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await RefreshAndGetJobStatsInternalAsync(db, jobId, ct);
    }

    public async Task<PagedBusinessesResult> QueryBusinessesAsync(LeadFilterCriteria criteria, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        var query = db.ExtractedBusinesses.AsNoTracking().AsQueryable();

        if (criteria.JobId is not null)
        {
            query = query.Where(b => b.JobId == criteria.JobId.Value);
        }

        // These stats cover every business of the job, or all businesses when no job is given,
        // before the quick filter and the search text are applied. The low-rating threshold comes
        // from the criteria here, while the per-job refresh uses fixed values.
        var statRows = await query
            .Select(b => new
            {
                b.HasWebsite,
                b.IsMobile,
                HasSocialOrEmail = b.Email != null || b.InstagramUrl != null,
                IsLowRating = (b.Rating != null && b.Rating < criteria.MaxRatingThreshold) ||
                              (b.ReviewCount != null && b.ReviewCount < criteria.MaxReviewThreshold)
            })
            .ToListAsync(ct);

        ScrapeJob? job = null;
        if (criteria.JobId is not null)
        {
            job = await db.ScrapeJobs
                .AsNoTracking()
                .FirstOrDefaultAsync(j => j.Id == criteria.JobId.Value, ct);
        }

        // Without a job id, the snapshot carries an empty id, Completed status and zero query
        // counts.
        var stats = new JobStatsSnapshot(
            criteria.JobId ?? Guid.Empty,
            job?.Status ?? ScrapeJobStatus.Completed,
            job?.TotalQueries ?? 0,
            job?.CompletedQueries ?? 0,
            statRows.Count,
            statRows.Count(x => !x.HasWebsite),
            statRows.Count(x => x.IsMobile),
            statRows.Count(x => x.HasSocialOrEmail),
            statRows.Count(x => x.IsLowRating));

        var filteredQuery = ApplyQuickFilter(query, criteria);

        if (!string.IsNullOrWhiteSpace(criteria.SearchText))
        {
            string term = criteria.SearchText.Trim().ToLower(TurkeyTimeHelper.TrCulture);
            filteredQuery = filteredQuery.Where(b =>
                b.Name.ToLower().Contains(term) ||
                (b.Category != null && b.Category.ToLower().Contains(term)) ||
                b.District.ToLower().Contains(term) ||
                b.City.ToLower().Contains(term) ||
                (b.PhoneNormalized != null && b.PhoneNormalized.ToLower().Contains(term)) ||
                (b.Email != null && b.Email.ToLower().Contains(term)) ||
                (b.Website != null && b.Website.ToLower().Contains(term)));
        }

        // The total is counted after filtering but before paging, so it gives the full number of
        // matches for the pager.
        int totalCount = await filteredQuery.CountAsync(ct);

        // Unknown or null sort keys fall to the default, highest score first. Sorting ascending on
        // HasWebsite puts rows without a site first, since false sorts before true. Unrated rows
        // map to 99 when sorting ascending and to -1 when sorting descending, so they end up last
        // either way.
        filteredQuery = criteria.SortBy switch
        {
            "no_website_first" => filteredQuery.OrderBy(b => b.HasWebsite).ThenByDescending(b => b.LeadScore).ThenBy(b => b.Name),
            "rating_asc" => filteredQuery.OrderBy(b => b.Rating ?? 99.0m).ThenByDescending(b => b.LeadScore),
            "rating_desc" => filteredQuery.OrderByDescending(b => b.Rating ?? -1.0m).ThenByDescending(b => b.LeadScore),
            "name_asc" => filteredQuery.OrderBy(b => b.Name),
            "newest" => filteredQuery.OrderByDescending(b => b.ScrapedAtUtc),
            _ => filteredQuery.OrderByDescending(b => b.LeadScore).ThenBy(b => b.HasWebsite).ThenByDescending(b => b.IsMobile)
        };

        // Example: Page 0 with PageSize 10 becomes page 1 with 20 rows and skips 0 rows; page 3
        // with size 50 skips 100 rows.
        int page = Math.Max(1, criteria.Page);
        int pageSize = Math.Clamp(criteria.PageSize, 20, 500);

        var items = await filteredQuery
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(ct);

        return new PagedBusinessesResult(items, totalCount, stats);
    }

    public async Task<IReadOnlyList<ExtractedBusiness>> GetBusinessesForExportAsync(ExportOptions options, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        var query = db.ExtractedBusinesses.AsNoTracking()
            .Where(b => options.JobIds.Contains(b.JobId));

        // Export presets use fixed thresholds of 4.0 rating and 15 reviews, unlike the on-screen
        // quick filter, which takes its thresholds from the criteria.
        query = options.FilterPreset switch
        {
            ExportFilterPreset.NoWebsiteOnly => query.Where(b => !b.HasWebsite),
            ExportFilterPreset.MobileOnly => query.Where(b => b.IsMobile),
            ExportFilterPreset.LowRatingOrReviews => query.Where(b =>
                (b.Rating != null && b.Rating < 4.0m) ||
                (b.ReviewCount != null && b.ReviewCount < 15)
            ),
            ExportFilterPreset.EnrichedOnly => query.Where(b => b.Email != null || b.InstagramUrl != null),
            _ => query
        };

        var list = await query
            .OrderByDescending(b => b.LeadScore)
            .ThenBy(b => b.HasWebsite)
            .ThenBy(b => b.City)
            .ThenBy(b => b.District)
            .ThenBy(b => b.Name)
            .ToListAsync(ct);

        // Cross-job deduplication applies only when more than one job is exported. Keys are
        // compared ignoring case, and the winner is the copy with the higher score, then the
        // enriched one. The regrouped list is sorted again without the city and district
        // tie-breakers.
        if (options.DeduplicateAcrossJobs && options.JobIds.Count > 1)
        {
            // Deduplicate in memory: prefer record with higher lead score and enriched status.
            return list
                .GroupBy(b => b.DedupKey, StringComparer.OrdinalIgnoreCase)
                .Select(g => g
                    .OrderByDescending(x => x.LeadScore)
                    .ThenByDescending(x => x.IsEnriched)
                    .First())
                .OrderByDescending(b => b.LeadScore)
                .ThenBy(b => b.HasWebsite)
                .ThenBy(b => b.Name)
                .ToList();
        }

        return list;
    }

    public async Task DeleteJobAsync(Guid jobId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var job = await db.ScrapeJobs.FirstOrDefaultAsync(j => j.Id == jobId, ct);
        if (job is null)
            return;

        db.ScrapeJobs.Remove(job);
        await db.SaveChangesAsync(ct);
    }

    public async Task<DatabaseStatsInfo> GetDatabaseStatsAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        int totalJobs = await db.ScrapeJobs.CountAsync(ct);
        int totalBusinesses = await db.ExtractedBusinesses.CountAsync(ct);
        // A missing database file reports a size of zero instead of failing.
        long size = File.Exists(_options.DatabasePath) ? new FileInfo(_options.DatabasePath).Length : 0L;

        return new DatabaseStatsInfo(_options.DatabasePath, size, totalJobs, totalBusinesses);
    }

    /// <summary>
    /// Every failure, including an empty path, comes back as a failed Result instead of an
    /// exception.
    /// </summary>
    public async Task<Result<string>> BackupDatabaseAsync(string destinationPath, CancellationToken ct = default)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(destinationPath))
            {
                return Result<string>.Failure("Yedek hedef yolu boş olamaz.");
            }

            string folder = Path.GetDirectoryName(destinationPath)!;
            if (!string.IsNullOrWhiteSpace(folder))
            {
                Directory.CreateDirectory(folder);
            }

            await using var source = new SqliteConnection($"Data Source={_options.DatabasePath}");
            await using var dest = new SqliteConnection($"Data Source={destinationPath}");

            await source.OpenAsync(ct);
            await dest.OpenAsync(ct);
            // Uses SQLite's online backup to copy the whole open database into the destination
            // file.
            source.BackupDatabase(dest);

            return Result<string>.Success(destinationPath);
        }
        catch (Exception ex)
        {
            return Result<string>.Failure("Veritabanı yedekleme hatası: " + ex.Message);
        }
    }

    /// <summary>
    /// Uses the same preset values as export, but the low-rating case reads its thresholds from the
    /// criteria.
    /// </summary>
    private static IQueryable<ExtractedBusiness> ApplyQuickFilter(IQueryable<ExtractedBusiness> query, LeadFilterCriteria criteria)
    {
        return criteria.QuickFilter switch
        {
            ExportFilterPreset.NoWebsiteOnly => query.Where(b => !b.HasWebsite),
            ExportFilterPreset.MobileOnly => query.Where(b => b.IsMobile),
            ExportFilterPreset.LowRatingOrReviews => query.Where(b =>
                (b.Rating != null && b.Rating < criteria.MaxRatingThreshold) ||
                (b.ReviewCount != null && b.ReviewCount < criteria.MaxReviewThreshold)),
            ExportFilterPreset.EnrichedOnly => query.Where(b => b.Email != null || b.InstagramUrl != null),
            _ => query
        };
    }

    /// <summary>
    /// Recounts the job's counters from its sub-query and business rows and saves them on the job.
    /// A job that no longer exists yields a Cancelled snapshot with all counts at zero and writes
    /// nothing.
    /// </summary>
    private static async Task<JobStatsSnapshot> RefreshAndGetJobStatsInternalAsync(LocalSqliteDbContext db, Guid jobId, CancellationToken ct)
    {
        var job = await db.ScrapeJobs.FirstOrDefaultAsync(j => j.Id == jobId, ct);
        if (job is null)
        {
            return new JobStatsSnapshot(jobId, ScrapeJobStatus.Cancelled, 0, 0, 0, 0, 0, 0, 0);
        }

        // Skipped sub-queries count as completed; Failed ones do not.
        int completedQueryCount = await db.ScrapeSubQueries.CountAsync(
            q => q.JobId == jobId && (q.Status == SubQueryStatus.Completed || q.Status == SubQueryStatus.Skipped),
            ct);

        var businesses = await db.ExtractedBusinesses
            .AsNoTracking()
            .Where(b => b.JobId == jobId)
            .Select(b => new
            {
                b.HasWebsite,
                b.IsMobile,
                HasEmailOrIg = b.Email != null || b.InstagramUrl != null,
                IsLow = (b.Rating != null && b.Rating < 4.0m) || (b.ReviewCount != null && b.ReviewCount < 15)
            })
            .ToListAsync(ct);

        job.CompletedQueries = completedQueryCount;
        job.TotalFound = businesses.Count;
        job.NoWebsiteCount = businesses.Count(b => !b.HasWebsite);
        job.MobileCount = businesses.Count(b => b.IsMobile);
        // EnrichedCount counts businesses with an email or Instagram link, not rows flagged
        // IsEnriched.
        job.EnrichedCount = businesses.Count(b => b.HasEmailOrIg);
        job.UpdatedAtUtc = DateTime.UtcNow;

        await db.SaveChangesAsync(ct);

        return new JobStatsSnapshot(
            job.Id,
            job.Status,
            job.TotalQueries,
            job.CompletedQueries,
            job.TotalFound,
            job.NoWebsiteCount,
            job.MobileCount,
            job.EnrichedCount,
            businesses.Count(b => b.IsLow));
    }

    /// <summary>
    /// Example: keywords "kafe, restoran" with three locations starting at Ankara give "Ankara (+2
    /// il) — kafe". Missing keywords or locations fall back to fixed default words.
    /// </summary>
    private static string BuildDefaultJobTitle(SearchRequest request)
    {
        var keywords = GridQueryGenerator.ParseCommaOrLineTokens(request.KeywordsRaw);
        string firstKeyword = keywords.FirstOrDefault() ?? "Tarama";
        string firstLocation = request.Locations.FirstOrDefault()?.ProvinceName ?? "Türkiye";
        string locationSuffix = request.Locations.Count > 1
            ? $" (+{request.Locations.Count - 1} il)"
            : string.Empty;

        return $"{firstLocation}{locationSuffix} — {firstKeyword}";
    }
}
