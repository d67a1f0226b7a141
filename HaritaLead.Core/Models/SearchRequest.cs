/*
 * Bundles one search's inputs: raw keyword text, chosen locations, custom subregion text, a speed
 * profile and two flags; the custom title defaults to null.
 */
using HaritaLead.Core.Enums;

namespace HaritaLead.Core.Models;

public sealed record SearchRequest(
    string KeywordsRaw,
    IReadOnlyList<LocationSelection> Locations,
    string CustomSubregions,
    ScrapeSpeedProfile SpeedProfile,
    bool HighlightNoWebsite,
    bool EnrichWebsites,
    string? CustomTitle = null);
