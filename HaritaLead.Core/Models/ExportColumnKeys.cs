/*
 * Defines the string keys for the exportable lead columns and builds the default column list that
 * pairs each key with a Turkish display label and an initial selection flag. GetDefaultColumns
 * uses every one of the twenty keys exactly once, in the order written here. Sixteen columns start
 * selected; Facebook, LinkedIn, WhatsApp link and Place ID start unselected.
 */
namespace HaritaLead.Core.Models;

/// <summary>
/// Dışa aktarılabilecek kolonların anahtarları ve varsayılan kolon listesi.
/// </summary>
public static class ExportColumnKeys
{
    /// <summary>
    /// The keys are lowercase snake_case constants, so callers should compare against these fields
    /// rather than retyping the literals.
    /// </summary>
    public const string LeadScore = "lead_score";
    public const string LeadTier = "lead_tier";
    public const string Name = "name";
    public const string Category = "category";
    public const string City = "city";
    public const string District = "district";
    public const string PhoneNormalized = "phone_normalized";
    public const string PhoneType = "phone_type";
    /// <summary>
    /// Holds the number itself, which is labelled in the 905XX form; WhatsAppLink below is a
    /// separate, unselected-by-default column for the link.
    /// </summary>
    public const string WhatsAppNumber = "whatsapp_number";
    public const string Website = "website";
    public const string Email = "email";
    public const string InstagramUrl = "instagram_url";
    public const string FacebookUrl = "facebook_url";
    public const string LinkedInUrl = "linkedin_url";
    public const string WhatsAppLink = "whatsapp_link";
    public const string Rating = "rating";
    public const string ReviewCount = "review_count";
    public const string Address = "address";
    public const string MapsUrl = "maps_url";
    /// <summary>
    /// Place ID is an internal identifier, so it is listed but left unselected by default.
    /// </summary>
    public const string PlaceId = "place_id";

    /// <summary>
    /// The expression body runs the collection expression on each call, so every caller receives a
    /// new list instance.
    /// </summary>
    public static IReadOnlyList<ExportColumnOption> GetDefaultColumns() =>
    [
        new(LeadScore,        "Lead Skoru",                   IsSelectedByDefault: true),
        new(LeadTier,         "Fırsat Kademesi",               IsSelectedByDefault: true),
        new(Name,             "İşletme Adı",                   IsSelectedByDefault: true),
        new(Category,         "Kategori",                      IsSelectedByDefault: true),
        new(City,             "İl",                            IsSelectedByDefault: true),
        new(District,         "İlçe",                          IsSelectedByDefault: true),
        new(PhoneNormalized,  "Telefon (Normal)",              IsSelectedByDefault: true),
        new(PhoneType,        "Telefon Türü",                  IsSelectedByDefault: true),
        new(WhatsAppNumber,   "WhatsApp (905XX)",              IsSelectedByDefault: true),
        new(Website,          "Web Sitesi",                    IsSelectedByDefault: true),
        new(Email,            "E-Posta",                       IsSelectedByDefault: true),
        new(InstagramUrl,     "Instagram",                     IsSelectedByDefault: true),
        new(FacebookUrl,      "Facebook",                      IsSelectedByDefault: false),
        new(LinkedInUrl,      "LinkedIn",                      IsSelectedByDefault: false),
        new(WhatsAppLink,     "WhatsApp Bağlantısı",           IsSelectedByDefault: false),
        new(Rating,           "Puan",                          IsSelectedByDefault: true),
        new(ReviewCount,      "Yorum Sayısı",                  IsSelectedByDefault: true),
        new(Address,          "Açık Adres",                    IsSelectedByDefault: true),
        new(MapsUrl,          "Google Maps Linki",             IsSelectedByDefault: true),
        new(PlaceId,          "Place ID",                      IsSelectedByDefault: false)
    ];
}

/// <summary>
/// Dışa aktarılacak tek bir kolonun UI karşılıksız temel tanımı.
/// </summary>
public sealed record ExportColumnOption(string Key, string DisplayName, bool IsSelectedByDefault);
