/*
 * Runs scrape jobs and exposes a single active job id and a busy flag. Starting a job returns its
 * new id. Resume and enrichment take an id, while pause and cancel need none.
 */
using HaritaLead.Core.Common;
using HaritaLead.Core.Models;

namespace HaritaLead.Core.Interfaces;

public interface IJobExecutionOrchestrator
{
    event EventHandler<ScrapeProgressEvent>? ProgressChanged;

    Guid? ActiveJobId { get; }

    bool IsBusy { get; }

    Task<Result<Guid>> StartNewJobAsync(SearchRequest request, CancellationToken ct = default);

    Task<Result> ResumeJobAsync(Guid jobId, CancellationToken ct = default);

    Task<Result> RunEnrichmentOnlyAsync(Guid jobId, CancellationToken ct = default);

    void PauseActiveJob();

    void CancelActiveJob();
}
