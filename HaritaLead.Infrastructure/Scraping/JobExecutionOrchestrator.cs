/*
 * Runs one scraping or enrichment job at a time in the background and reports its progress through
 * ProgressChanged. Start and resume check the busy flag, verify the license and make sure Chromium
 * is installed; they then claim the run slot under _sync and launch the workflow with Task.Run.
 * Enrichment-only runs skip the query and browser steps. The job workflow walks the pending
 * sub-queries in order, saves each place as the scraper streams it, and ends by setting a final
 * job state. Pause and cancel both cancel the shared token source, and _pauseRequested decides
 * which state is recorded; each workflow frees the slot through CleanupRunState in its finally
 * block.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using HaritaLead.Core.Common;
using HaritaLead.Core.Domain;
using HaritaLead.Core.Enums;
using HaritaLead.Core.Interfaces;
using HaritaLead.Core.Models;

namespace HaritaLead.Infrastructure.Scraping;

/// <summary>
/// Tarama yaşam döngüsünü yöneten orkestratör:
/// Lisans -> Browser Hazırlığı -> Sorgu Üretimi -> [Başlat / Devam Et] -> Scraper -> [Enrichment İsteğe Bağlı]
/// </summary>
public sealed class JobExecutionOrchestrator : IJobExecutionOrchestrator
{
    private readonly IJobRepository _jobRepository;
    private readonly ISettingsStore _settingsStore;
    private readonly ILicenseClient _licenseClient;
    private readonly IPlaywrightBrowserManager _browserManager;
    private readonly IMapsScraperEngine _scraperEngine;
    private readonly IWebsiteEnricher _websiteEnricher;
    private readonly TurkeyLocationCatalog _locationCatalog;

    /// <summary>
    /// Guards every write to IsBusy, ActiveJobId, _pauseRequested and _activeCts, so claiming and
    /// releasing the run slot cannot interleave with pause, cancel or cleanup.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Token source of the current run. It is created when the slot is claimed, and CleanupRunState
    /// disposes it and sets it back to null.
    /// </summary>
    private CancellationTokenSource? _activeCts;
    /// <summary>
    /// Set on the caller's thread by PauseActiveJob and read on a pool thread by the workflows'
    /// cancellation handlers. When it is true, the next OperationCanceledException is recorded as
    /// Paused instead of Cancelled.
    /// </summary>
    private volatile bool _pauseRequested;

    public JobExecutionOrchestrator(
        IJobRepository jobRepository,
        ISettingsStore settingsStore,
        ILicenseClient licenseClient,
        IPlaywrightBrowserManager browserManager,
        IMapsScraperEngine scraperEngine,
        IWebsiteEnricher websiteEnricher,
        TurkeyLocationCatalog locationCatalog)
    {
        _jobRepository = jobRepository;
        _settingsStore = settingsStore;
        _licenseClient = licenseClient;
        _browserManager = browserManager;
        _scraperEngine = scraperEngine;
        _websiteEnricher = websiteEnricher;
        _locationCatalog = locationCatalog;
    }

    /// <summary>
    /// True from the moment a run slot is claimed until CleanupRunState runs at the end of the
    /// workflow.
    /// </summary>
    public bool IsBusy { get; private set; }
    public Guid? ActiveJobId { get; private set; }
    public event EventHandler<ScrapeProgressEvent>? ProgressChanged;

    /// <summary>
    /// The first IsBusy check only rejects early. License and install work run outside the lock, so
    /// BeginRunInBackground checks again before claiming the slot.
    /// </summary>
    public async Task<Result<Guid>> StartNewJobAsync(SearchRequest request, CancellationToken ct = default)
    {
        lock (_sync)
        {
            if (IsBusy)
                return Result<Guid>.Failure("Şu anda çalışan bir tarama işi zaten mevcut. Önce duraklatın veya durdurun.");
        }

        // Sub-queries are generated first, so an empty grid fails before any license call or
        // browser download.
        var queries = GridQueryGenerator.Generate(request, _locationCatalog);
        if (queries.Count == 0)
            return Result<Guid>.Failure("Seçili kriterlere uygun çalıştırılacak alt sorgu oluşturulamadı.");

        var license = await _licenseClient.VerifyAsync(allowOfflineLeaseFallback: true, ct);
        if (!license.IsLicensed)
            return Result<Guid>.Failure("Lisans doğrulaması başarısız: " + license.Message);

        // Install messages are forwarded as Pending events with Guid.Empty because no job row
        // exists yet. The total is the number of generated sub-queries.
        var browserStatus = await _browserManager.EnsureInstalledAsync(new Progress<string>(msg =>
            EmitProgress(Guid.Empty, ScrapeJobStatus.Pending, msg, 0, queries.Count, 0, 0, 0, 0, msg))
        , ct);

        if (!browserStatus.IsSuccess)
            return Result<Guid>.Failure(browserStatus.Error ?? "Chromium motoru hazırlanamadı.");

        // The job row is written before the slot is claimed. If another run took the slot in the
        // meantime, the row is deleted again so the rejected start leaves no job behind.
        var jobEntry = await _jobRepository.CreateJobAsync(request, queries, ct);
        if (!BeginRunInBackground(jobEntry.Id))
        {
            await _jobRepository.DeleteJobAsync(jobEntry.Id);
            return Result<Guid>.Failure("Şu anda çalışan bir tarama işi zaten mevcut. Önce duraklatın veya durdurun.");
        }

        return Result<Guid>.Success(jobEntry.Id);
    }

    /// <summary>
    /// Resume creates no rows. The background workflow reloads the job and its sub-queries from
    /// GetPendingSubQueriesForResumeAsync.
    /// </summary>
    public async Task<Result> ResumeJobAsync(Guid jobId, CancellationToken ct = default)
    {
        lock (_sync)
        {
            if (IsBusy)
                return Result.Failure("Şu anda çalışan başka bir tarama işi var.");
        }

        var existing = await _jobRepository.GetJobAsync(jobId, ct);
        if (existing == null)
            return Result.Failure("Tarama işi bulunamadı.");

        var license = await _licenseClient.VerifyAsync(allowOfflineLeaseFallback: true, ct);
        if (!license.IsLicensed)
            return Result.Failure("Lisans doğrulaması başarısız: " + license.Message);

        // Unlike StartNewJobAsync, this call passes no progress reporter, so install messages are
        // not shown during resume.
        var browserStatus = await _browserManager.EnsureInstalledAsync(ct: ct);
        if (!browserStatus.IsSuccess)
            return Result.Failure(browserStatus.Error ?? "Chromium motoru hazırlanamadı.");

        if (!BeginRunInBackground(jobId))
            return Result.Failure("Şu anda çalışan başka bir tarama işi var.");
        return Result.Success();
    }

    /// <summary>
    /// Claims the slot inline instead of calling BeginRunInBackground because it starts
    /// ExecuteEnrichmentWorkflowAsync rather than the scraping loop. No browser check is made here.
    /// </summary>
    public async Task<Result> RunEnrichmentOnlyAsync(Guid jobId, CancellationToken ct = default)
    {
        lock (_sync)
        {
            if (IsBusy)
                return Result.Failure("Şu anda çalışan başka bir iş var.");
        }

        var license = await _licenseClient.VerifyAsync(allowOfflineLeaseFallback: true, ct);
        if (!license.IsLicensed)
            return Result.Failure("Lisans doğrulaması başarısız: " + license.Message);

        // The slot is checked a second time because the license call was awaited outside the lock
        // and another run may have started meanwhile.
        lock (_sync)
        {
            if (IsBusy)
                return Result.Failure("Şu anda çalışan başka bir iş var.");
            IsBusy = true;
            ActiveJobId = jobId;
            _pauseRequested = false;
            _activeCts = new CancellationTokenSource();
        }

        // Fire-and-forget: the task is discarded, so the workflow's own catch blocks must record
        // every outcome.
        _ = Task.Run(() => ExecuteEnrichmentWorkflowAsync(jobId, _activeCts.Token));
        return Result.Success();
    }

    /// <summary>
    /// The flag is set before Cancel under the same lock, so the workflow's handler sees Paused.
    /// The call does nothing when no run is active.
    /// </summary>
    public void PauseActiveJob()
    {
        lock (_sync)
        {
            if (!IsBusy) return;
            _pauseRequested = true;
            _activeCts?.Cancel();
        }
    }

    /// <summary>
    /// Clears the pause flag so the run ends as Cancelled even if a pause was requested earlier in
    /// the same run.
    /// </summary>
    public void CancelActiveJob()
    {
        lock (_sync)
        {
            if (!IsBusy) return;
            _pauseRequested = false;
            _activeCts?.Cancel();
        }
    }

    /// <summary>
    /// Returns false if another run holds the slot. Otherwise it claims the slot and returns true
    /// once the workflow is queued, not when it finishes.
    /// </summary>
    private bool BeginRunInBackground(Guid jobId)
    {
        lock (_sync)
        {
            if (IsBusy) return false;
            IsBusy = true;
            ActiveJobId = jobId;
            _pauseRequested = false;
            _activeCts = new CancellationTokenSource();
        }

        _ = Task.Run(() => ExecuteJobWorkflowAsync(jobId, _activeCts.Token));
        return true;
    }

    private async Task ExecuteJobWorkflowAsync(Guid jobId, CancellationToken ct)
    {
        try
        {
            // The state becomes Running before the job is loaded. If the row is missing, the
            // method returns and only the finally cleanup runs.
            await _jobRepository.UpdateJobStateAsync(jobId, ScrapeJobStatus.Running);

            var job = await _jobRepository.GetJobAsync(jobId);
            if (job == null) return;

            var settings = await _settingsStore.LoadAsync();
            var pendingQueries = await _jobRepository.GetPendingSubQueriesForResumeAsync(jobId);
            // Shared by every sub-query of this run. Because MinValue is far in the past, the
            // first saved place always triggers a broadcast.
            DateTime lastUiBroadcast = DateTime.MinValue;

            for (int idx = 0; idx < pendingQueries.Count; idx++)
            {
                // Checked before each sub-query, so a pause that arrives between queries stops the
                // loop before the next sub-query is marked started.
                ct.ThrowIfCancellationRequested();
                var subQuery = pendingQueries[idx];

                // The sub-query is marked started before the stats are refreshed, so the event
                // below counts it as the active query.
                await _jobRepository.MarkSubQueryStartedAsync(subQuery.Id);
                var startedStats = await _jobRepository.RefreshAndGetJobStatsAsync(jobId);

                EmitProgress(jobId, ScrapeJobStatus.Running, subQuery.QueryText, startedStats.CompletedQueries, startedStats.TotalQueries,
                    startedStats.TotalFound, startedStats.NoWebsiteCount, startedStats.MobileCount, startedStats.EnrichedCount,
                    "Taranıyor: " + subQuery.QueryText);

                var gridItem = new GridQueryItem(subQuery.SequenceOrder, subQuery.Keyword, subQuery.ProvinceName, subQuery.DistrictName, subQuery.QueryText);
                int foundInQuery = 0;

                try
                {
                    // The callback runs once per scraped place. Each place is upserted
                    // immediately, so places found before a pause, cancel or error stay stored.
                    foundInQuery = await _scraperEngine.ScrapeQueryAsync(gridItem, job.SpeedProfile, settings, async (rawPlace, innerCt) =>
                    {
                        await _jobRepository.UpsertBusinessAsync(jobId, subQuery.Id, subQuery.ProvinceName, subQuery.DistrictName, rawPlace, innerCt);

                        var nowUtcInner = DateTime.UtcNow;
                        // Limits live events to about one every 850 ms. For places saved at 0, 400
                        // and 900 ms, the one at 0 broadcasts, 400 is skipped (400 < 850), and 900
                        // broadcasts (900 − 0 ≥ 850).
                        if ((nowUtcInner - lastUiBroadcast).TotalMilliseconds >= 850)
                        {
                            lastUiBroadcast = nowUtcInner;
                            var liveStats = await _jobRepository.RefreshAndGetJobStatsAsync(jobId, innerCt);
                            EmitProgress(jobId, ScrapeJobStatus.Running, subQuery.QueryText, liveStats.CompletedQueries, liveStats.TotalQueries,
                                liveStats.TotalFound, liveStats.NoWebsiteCount, liveStats.MobileCount, liveStats.EnrichedCount,
                                "Canlı kayıt: " + rawPlace.Name);
                        }
                    }, ct);

                    await _jobRepository.MarkSubQueryCompletedAsync(subQuery.Id, SubQueryStatus.Completed, foundInQuery, null);
                }
                catch (MapsRateLimitDetectedException rateEx)
                {
                    // foundInQuery is still 0 here because the awaited scrape threw before
                    // assigning it. The sub-query goes back to Pending with the message, and the
                    // job is marked Paused with requiresUserIntervention set. The return skips
                    // enrichment and the Completed state, but the finally block still frees the
                    // slot.
                    await _jobRepository.MarkSubQueryCompletedAsync(subQuery.Id, SubQueryStatus.Pending, foundInQuery, rateEx.Message);
                    await _jobRepository.UpdateJobStateAsync(jobId, ScrapeJobStatus.Paused, rateEx.Message);

                    var pausedStats = await _jobRepository.RefreshAndGetJobStatsAsync(jobId);
                    EmitProgress(jobId, ScrapeJobStatus.Paused, subQuery.QueryText, pausedStats.CompletedQueries, pausedStats.TotalQueries,
                        pausedStats.TotalFound, pausedStats.NoWebsiteCount, pausedStats.MobileCount, pausedStats.EnrichedCount,
                        rateEx.Message, true);

                    return;
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so the outer handler records Paused or Cancelled, instead of the
                    // generic catch below marking this sub-query Failed.
                    throw; // Kullanıcı iptali dışarı fırlatılır
                }
                catch (Exception ex)
                {
                    // Any other error fails only this sub-query, and the loop goes on to the next
                    // one.
                    await _jobRepository.MarkSubQueryCompletedAsync(subQuery.Id, SubQueryStatus.Failed, foundInQuery, ex.Message);
                }

                // No delay after the last sub-query. The delay takes ct, so a pause during the
                // wait takes effect there.
                if (idx < pendingQueries.Count - 1)
                {
                    await HumanDelayPolicy.DelayBetweenQueriesAsync(job.SpeedProfile, ct);
                }
            }

            // Enrichment runs only after the whole loop, with the settings loaded at the start of
            // the run.
            if (job.EnrichWebsites)
            {
                await RunEnrichmentPhaseInternalAsync(jobId, settings.MaxEnrichmentConcurrency, ct);
            }

            await _jobRepository.UpdateJobStateAsync(jobId, ScrapeJobStatus.Completed);
            var finalStats = await _jobRepository.RefreshAndGetJobStatsAsync(jobId);
            EmitProgress(jobId, ScrapeJobStatus.Completed, "Tamamlandı", finalStats.CompletedQueries, finalStats.TotalQueries,
                finalStats.TotalFound, finalStats.NoWebsiteCount, finalStats.MobileCount, finalStats.EnrichedCount, "Tarama ve tekilleştirme başarıyla tamamlandı.");
        }
        catch (OperationCanceledException)
        {
            // Both pause and cancel arrive as the same exception, and only the flag tells them
            // apart.
            var finalStatus = _pauseRequested ? ScrapeJobStatus.Paused : ScrapeJobStatus.Cancelled;
            var msg = _pauseRequested ? "Tarama duraklatıldı. İstediğiniz zaman kaldığı ilçeden devam edebilirsiniz." : "Tarama kullanıcı tarafından durduruldu.";

            await _jobRepository.UpdateJobStateAsync(jobId, finalStatus);
            var stats = await _jobRepository.RefreshAndGetJobStatsAsync(jobId);
            EmitProgress(jobId, finalStatus, "-", stats.CompletedQueries, stats.TotalQueries, stats.TotalFound,
                stats.NoWebsiteCount, stats.MobileCount, stats.EnrichedCount, msg);
        }
        catch (Exception ex)
        {
            await _jobRepository.UpdateJobStateAsync(jobId, ScrapeJobStatus.Failed, ex.Message);
            var stats = await _jobRepository.RefreshAndGetJobStatsAsync(jobId);
            EmitProgress(jobId, ScrapeJobStatus.Failed, "-", stats.CompletedQueries, stats.TotalQueries, stats.TotalFound,
                stats.NoWebsiteCount, stats.MobileCount, stats.EnrichedCount, "Hata: " + ex.Message);
        }
        finally
        {
            CleanupRunState();
        }
    }

    /// <summary>
    /// Same outcome handling as the job workflow, minus the sub-query loop. On a general failure
    /// only the state is stored and no progress event is raised.
    /// </summary>
    private async Task ExecuteEnrichmentWorkflowAsync(Guid jobId, CancellationToken ct)
    {
        try
        {
            var settings = await _settingsStore.LoadAsync();
            await RunEnrichmentPhaseInternalAsync(jobId, settings.MaxEnrichmentConcurrency, ct);

            await _jobRepository.UpdateJobStateAsync(jobId, ScrapeJobStatus.Completed);
            var stats = await _jobRepository.RefreshAndGetJobStatsAsync(jobId);
            EmitProgress(jobId, ScrapeJobStatus.Completed, "Tamamlandı", stats.CompletedQueries, stats.TotalQueries, stats.TotalFound,
                stats.NoWebsiteCount, stats.MobileCount, stats.EnrichedCount, "Web sitesi iletişim zenginleştirme tamamlandı.");
        }
        catch (OperationCanceledException)
        {
            var finalStatus = _pauseRequested ? ScrapeJobStatus.Paused : ScrapeJobStatus.Cancelled;
            await _jobRepository.UpdateJobStateAsync(jobId, finalStatus);
            var stats = await _jobRepository.RefreshAndGetJobStatsAsync(jobId);
            EmitProgress(jobId, finalStatus, "-", stats.CompletedQueries, stats.TotalQueries, stats.TotalFound, stats.NoWebsiteCount, stats.MobileCount,
                stats.EnrichedCount, finalStatus == ScrapeJobStatus.Paused ? "Web sitesi zenginleştirme duraklatıldı." : "Web sitesi zenginleştirme kullanıcı tarafından durduruldu.");
        }
        catch (Exception ex)
        {
            await _jobRepository.UpdateJobStateAsync(jobId, ScrapeJobStatus.Failed, ex.Message);
        }
        finally
        {
            CleanupRunState();
        }
    }

    /// <summary>
    /// Marks the job Enriching and announces it before the enricher starts, then forwards each
    /// enricher status text as an Enriching event with fresh counts.
    /// </summary>
    private async Task RunEnrichmentPhaseInternalAsync(Guid jobId, int maxConcurrency, CancellationToken ct)
    {
        await _jobRepository.UpdateJobStateAsync(jobId, ScrapeJobStatus.Enriching);
        var enrichingStats = await _jobRepository.RefreshAndGetJobStatsAsync(jobId);
        EmitProgress(jobId, ScrapeJobStatus.Enriching, "Web sitelerinden e-posta ve Instagram çıkarılıyor...", enrichingStats.CompletedQueries,
            enrichingStats.TotalQueries, enrichingStats.TotalFound, enrichingStats.NoWebsiteCount, enrichingStats.MobileCount, enrichingStats.EnrichedCount,
            "Web sitesi zenginleştirme aşaması başladı...");

        // The callback blocks on the stats query. Any error is swallowed, so a failed stats read
        // or a throwing handler cannot stop enrichment.
        var progress = new InlineProgress(statusText =>
        {
            try
            {
                var counts = _jobRepository.RefreshAndGetJobStatsAsync(jobId).GetAwaiter().GetResult();
                EmitProgress(jobId, ScrapeJobStatus.Enriching, statusText, counts.CompletedQueries, counts.TotalQueries,
                    counts.TotalFound, counts.NoWebsiteCount, counts.MobileCount, counts.EnrichedCount, statusText);
            }
            catch { }
        });

        await _websiteEnricher.EnrichJobBusinessesAsync(jobId, maxConcurrency, progress, ct);
    }

    /// <summary>
    /// Raises the event synchronously on the calling thread, which is often a pool thread, so
    /// handlers that touch UI must marshal themselves.
    /// </summary>
    private void EmitProgress(Guid jobId, ScrapeJobStatus status, string activeQuery,
        int completedQueries, int totalQueries, int totalFound, int noWebsiteCount, int mobileCount, int enrichedCount, string? message = null,
        bool requiresUserIntervention = false)
    {
        ProgressChanged?.Invoke(this, new ScrapeProgressEvent(
            jobId, status, activeQuery, completedQueries, totalQueries, totalFound, noWebsiteCount, mobileCount, enrichedCount, message, requiresUserIntervention));
    }

    /// <summary>Reports on the reporting thread, so no enrichment event arrives after the job's final event.</summary>
    private sealed class InlineProgress(Action<string> report) : IProgress<string>
    {
        public void Report(string value) => report(value);
    }

    /// <summary>
    /// Resets all run state in one locked step, so the next Start, Resume or enrichment call can
    /// claim the slot.
    /// </summary>
    private void CleanupRunState()
    {
        lock (_sync)
        {
            _activeCts?.Dispose();
            _activeCts = null;
            _pauseRequested = false;
            IsBusy = false;
            ActiveJobId = null;
        }
    }
}
