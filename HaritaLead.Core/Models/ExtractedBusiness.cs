using HaritaLead.Core.Enums;

namespace HaritaLead.Core.Models;

/// <summary>
/// Google Haritalar indirilen tarayıcı tekil veri kazıma satırını temsil eden ham ve zenginleştirilmiş model.
/// </summary>
public sealed class ExtractedBusiness
{
    /// <summary>
    /// Benzersiz veri kimliği.
    /// </summary>
    public Guid Id { get; set; } = Guid.CreateVersion7();

    /// <summary>
    /// Google Maps place_id (Modül İçi Kayıt Tekrarlarını Önlemek İçin Birincil Anahtar).
    /// </summary>
    public string? PlaceId { get; set; }

    /// <summary>
    /// Modül-İçi Tekrarları Önlemek İçin Normalize Edilmiş Unique Düzlem Anahtarı.
    /// </summary>
    public string DedupKey { get; set; } = string.Empty;

    /// <summary>
    /// Bulunduğu ana tarama işi kimliği.
    /// </summary>
    public Guid JobId { get; set; }

    /// <summary>
    /// Bu kaydı bulan alt sorgu detay kimliği.
    /// </summary>
    public Guid? SubQueryId { get; set; }

    /// <summary>
    /// İşletmenin Google Haritalar'daki açık adı.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// İşletmenin ait olduğu iş sektörü/kategori (Örn: "Sosyal tesis", "Villa").
    /// </summary>
    public string? Category { get; set; }

    /// <summary>
    /// Tam posta / coğrafi adres dizesi.
    /// </summary>
    public string? Address { get; set; }

    /// <summary>
    /// Haritalarda yer alan ham telefon dizesi olduğu gibi.
    /// </summary>
    public string? PhoneRaw { get; set; }

    /// <summary>
    /// Uluslararası formata standartlaştırılmış telefon numarası (Örn: 905321234567).
    /// </summary>
    public string? PhoneNormalized { get; set; }

    /// <summary>
    /// Numaranın tipi (Sabit hat, Mobil, Geçersiz).
    /// </summary>
    public PhoneType PhoneType { get; set; }

    /// <summary>
    /// Satırın spesifik olarak Türkiye 5xxx mobil numarası formatında olup olmadığı.
    /// </summary>
    public bool IsMobile { get; set; }

    /// <summary>
    /// WhatsApp üzerinden ulaşılabilir mobil numara (varsa).
    /// </summary>
    public string? WhatsAppNumber { get; set; }

    /// <summary>
    /// İşletmenin tespit edilmiş Web Sitesi URL adresi (varsa).
    /// </summary>
    public string? Website { get; set; }

    /// <summary>
    /// Web sitesi tespit edilip edilmediği.
    /// </summary>
    public bool HasWebsite { get; set; }

    /// <summary>
    /// Site zenginleştirmesi ile bulunan kurumsal e-posta bilgisi.
    /// </summary>
    public string? Email { get; set; }

    /// <summary>
    /// Site zenginleştirmesi ile bulunan Instagram profil linki.
    /// </summary>
    public string? InstagramUrl { get; set; }

    /// <summary>
    /// Site zenginleştirmesi ile bulunan Facebook profil linki.
    /// </summary>
    public string? FacebookUrl { get; set; }

    /// <summary>
    /// Site zenginleştirmesi ile bulunan LinkedIn profil linki.
    /// </summary>
    public string? LinkedInUrl { get; set; }

    /// <summary>
    /// Site zenginleştirmesi ile bulunan doğrudan WhatsApp iletişim bağlantısı.
    /// </summary>
    public string? WhatsAppLink { get; set; }

    /// <summary>
    /// Haritalarda işletmenin 1.0-5.0 arasındaki puan değeri.
    /// </summary>
    public decimal? Rating { get; set; }

    /// <summary>
    /// Haritalarda işletmenin aldığı toplam yorum sayısı.
    /// </summary>
    public int? ReviewCount { get; set; }

    /// <summary>
    /// İşletmenin harita koordinatlarındaki çalışma durumu (Örn: "CLOSED_TEMPORARILY", "OPERATIONAL").
    /// </summary>
    public string? BusinessStatus { get; set; }

    /// <summary>
    /// İşletmenin Google Haritalar konum URL'si.
    /// </summary>
    public string? MapsUrl { get; set; }

    /// <summary>
    /// Coğrafi enlem (Latitude) koordinatı.
    /// </summary>
    public double? Latitude { get; set; }

    /// <summary>
    /// Coğrafi boylam (Longitude) koordinatı.
    /// </summary>
    public double? Longitude { get; set; }

    /// <summary>
    /// Pazarlamacı için skorlanmış lead potansiyeli puanı (0-100 arası).
    /// </summary>
    public int LeadScore { get; set; }

    /// <summary>
    /// Skorlanmış sıcaklık seviyesi (Cold, Warm, Hot).
    /// </summary>
    public LeadTier LeadTier { get; set; }

    /// <summary>
    /// Satırın ilgili ikincil zenginleştirici adımdan geçip geçmediği.
    /// </summary>
    public bool IsEnriched { get; set; }

    /// <summary>
    /// Zenginleştirme aşamasında oluşan ham hata mesajı (varsa).
    /// </summary>
    public string? EnrichmentError { get; set; }

    /// <summary>
    /// 1. faz (Google) tarama zamanı.
    /// </summary>
    public DateTime ScrapedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// 2. faz (Web Sitesi) zenginleştirme adımının tamamlanma zamanı.
    /// </summary>
    public DateTime? EnrichedAtUtc { get; set; }

    /// <summary>
    /// Aranan İl (Tablo arayüzü ve dışa aktarım için zenginleştirilmiş filtre alanı).
    /// </summary>
    public string City { get; set; } = string.Empty;

    /// <summary>
    /// Aranan İlçe (Tablo arayüzü ve dışa aktarım için zenginleştirilmiş filtre alanı).
    /// </summary>
    public string District { get; set; } = string.Empty;

    /// <summary>
    /// Ana tarama işi navigasyon özelliği.
    /// </summary>
    public ScrapeJob? Job { get; set; }
}
