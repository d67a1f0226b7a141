/*
 * Reports whether a website lookup succeeded, with any email and social or WhatsApp links found;
 * the error message defaults to null.
 */
namespace HaritaLead.Core.Models;

public sealed record WebsiteEnrichmentResult(
    bool Succeeded,
    string? Email,
    string? InstagramUrl,
    string? FacebookUrl,
    string? LinkedInUrl,
    string? WhatsAppLink,
    string? ErrorMessage = null);
