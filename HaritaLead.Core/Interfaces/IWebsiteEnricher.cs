/*
 * Enriches one website URL, or all businesses of a job with a concurrency limit and text progress,
 * returning a count.
 */
using HaritaLead.Core.Models;

namespace HaritaLead.Core.Interfaces;

public interface IWebsiteEnricher
{
    Task<WebsiteEnrichmentResult> EnrichWebsiteAsync(string websiteUrl, CancellationToken ct = default);

    Task<int> EnrichJobBusinessesAsync(
        Guid jobId,
        int maxConcurrency,
        IProgress<string>? statusProgress = null,
        CancellationToken ct = default);
}
