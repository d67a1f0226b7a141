/*
 * Shared enums for export presets and formats, lead tiers, licence outcomes, phone kinds, proxy
 * protocols, job and sub-query states, and scrape speed.
 */
namespace HaritaLead.Core.Enums;

public enum ExportFilterPreset
{
    All,
    NoWebsiteOnly,
    MobileOnly,
    LowRatingOrReviews,
    EnrichedOnly
}

public enum ExportFormat
{
    Excel,
    Csv
}

public enum LeadTier
{
    Low,
    Medium,
    Hot
}

public enum LicenseValidationStatus
{
    Valid,
    ValidOfflineLease,
    NotActivated,
    InvalidKey,
    AppMismatch,
    Expired,
    Suspended,
    Revoked,
    DeviceLimitReached,
    HwidNotBound,
    SignatureInvalid,
    ClockTampered,
    NetworkError
}

public enum PhoneType
{
    /// <summary>
    /// The first member is the enum's default value; the phone normalizer uses it for every invalid
    /// number.
    /// </summary>
    Unknown,
    Mobile,
    Landline,
    Special
}

public enum ProxyProtocol
{
    Http,
    Socks5
}

public enum ScrapeJobStatus
{
    Pending,
    Running,
    Paused,
    Enriching,
    Completed,
    Cancelled,
    Failed
}

public enum ScrapeSpeedProfile
{
    Slow,
    Balanced,
    Fast
}

public enum SubQueryStatus
{
    Pending,
    Running,
    Completed,
    Failed,
    Skipped
}
