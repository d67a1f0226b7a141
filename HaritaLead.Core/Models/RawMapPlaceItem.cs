/*
 * Carries one place record from a map source; the ID, phone, website, rating, review count and
 * coordinates may each be absent.
 */
namespace HaritaLead.Core.Models;

public sealed record RawMapPlaceItem(
    string? PlaceId,
    string Name,
    string Category,
    string Address,
    string? PhoneRaw,
    string? Website,
    decimal? Rating,
    int? ReviewCount,
    string BusinessStatus,
    string MapsUrl,
    double? Latitude,
    double? Longitude);
