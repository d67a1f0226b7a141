/*
 * Immutable positional records that carry job counters, progress updates, lead filter settings and
 * paged results; none of them holds logic or validation.
 */
using System;
using System.Collections.Generic;
using HaritaLead.Core.Enums;

namespace HaritaLead.Core.Models;

public sealed record JobStatsSnapshot(
    Guid JobId,
    ScrapeJobStatus Status,
    int TotalQueries,
    int CompletedQueries,
    int TotalFound,
    int NoWebsiteCount,
    int MobileCount,
    int EnrichedCount,
    int LowRatingOrReviewCount
);

/// <summary>
/// The last two parameters are optional, so an event can be built from counters alone, with no
/// message and the intervention flag false.
/// </summary>
public sealed record ScrapeProgressEvent(
    Guid JobId,
    ScrapeJobStatus Status,
    string? ActiveQueryText,
    int CompletedQueries,
    int TotalQueries,
    int TotalFound,
    int NoWebsiteCount,
    int MobileCount,
    int EnrichedCount,
    string? StatusMessage = null,
    bool RequiresUserIntervention = false
);

/// <summary>
/// Every member has a default, so new LeadFilterCriteria() gives page 1 of 100 items, sort key
/// score_desc, and thresholds 4.0 and 15.
/// </summary>
public sealed record LeadFilterCriteria(
    Guid? JobId = null,
    ExportFilterPreset QuickFilter = ExportFilterPreset.All,
    string? SearchText = null,
    string SortBy = "score_desc",
    decimal MaxRatingThreshold = 4.0m,
    int MaxReviewThreshold = 15,
    int Page = 1,
    int PageSize = 100
);

public sealed record PagedBusinessesResult(
    IReadOnlyList<ExtractedBusiness> Items,
    int TotalMatchingCount,
    JobStatsSnapshot Stats
);
