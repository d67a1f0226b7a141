using System;

namespace HaritaLead.Infrastructure.Scraping;

/// <summary>
/// Rate limit detection exception used to pause scraper execution when Google Maps throttles requests.
/// </summary>
public sealed class MapsRateLimitDetectedException : Exception
{
    public MapsRateLimitDetectedException(string message) : base(message)
    {
    }
}
