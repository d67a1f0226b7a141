using HaritaLead.Core.Enums;

namespace HaritaLead.Core.Models;

/// <summary>
/// Tam bir harita tarama işini (Proje) temsil eden ana varlık modeli.
/// </summary>
public sealed class ScrapeJob
{
    /// <summary>
    /// Kullanıcının manuel olarak girdiği veya anahtar kelime üreteci ile alt bölgelere dağıttığı tüm alt sorgulamalar.
    /// </summary>
    public List<ScrapeSubQuery> SubQueries { get; set; } = [];

    /// <summary>
    /// Bu taramayla bulunan tüm işletme ve kurum sonuçları.
    /// </summary>
    public List<ExtractedBusiness> Businesses { get; set; } = [];

    /// <summary>
    /// Benzersiz tarama işi kimliği.
    /// </summary>
    public Guid Id { get; set; } = Guid.CreateVersion7();

    /// <summary>
    /// Tarama işi için kullanıcı tarafından girilen veya otomatik üretilen başlık.
    /// </summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Aranan kelimeler (JSON string formatında saklanır).
    /// </summary>
    public string KeywordsJson { get; set; } = "[]";

    /// <summary>
    /// Seçilen konum balonları (JSON string formatında saklanır).
    /// </summary>
    public string LocationsJson { get; set; } = "[]";

    /// <summary>
    /// Manuel olarak belirlenmiş özel semt/ilçe bölgeleri (virgülle ayrılmış).
    /// </summary>
    public string? CustomSubregions { get; set; }

    /// <summary>
    /// İşlemin anlık yürütme durumu.
    /// </summary>
    public ScrapeJobStatus Status { get; set; }

    /// <summary>
    /// Seçilen çekim hız ve güvenlik profili.
    /// </summary>
    public ScrapeSpeedProfile SpeedProfile { get; set; } = ScrapeSpeedProfile.Balanced;

    /// <summary>
    /// Bu işin web sitelerini 2. faz zenginleştirme adımından geçirip geçirmeyeceğini belirliyan bayrak.
    /// </summary>
    public bool EnrichWebsites { get; set; } = true;

    /// <summary>
    /// Web sitesi olmayan (pazarlama için ideal potansiyel müşteri) işletmelerin veri grid'inde kırmızı ile işaretlenip işaretlenmeyeceği.
    /// </summary>
    public bool HighlightNoWebsite { get; set; } = true;

    /// <summary>
    /// Toplam tarama hedef alt sorgu sayısı.
    /// </summary>
    public int TotalQueries { get; set; }

    /// <summary>
    /// Başarıyla tamamlanmış alt sorgu sayısı.
    /// </summary>
    public int CompletedQueries { get; set; }

    /// <summary>
    /// Bulunan benzersiz toplam işletme sayısı.
    /// </summary>
    public int TotalFound { get; set; }

    /// <summary>
    /// Web sitesi olmayan işletme sayısı.
    /// </summary>
    public int NoWebsiteCount { get; set; }

    /// <summary>
    /// Mobil (cep) numaralı işletme sayısı.
    /// </summary>
    public int MobileCount { get; set; }

    /// <summary>
    /// Web zenginleştirmesi başarıyla tamamlanmış işletme sayısı.
    /// </summary>
    public int EnrichedCount { get; set; }

    /// <summary>
    /// Tarama sırasında oluşan en son hata mesajı (varsa).
    /// </summary>
    public string? LastError { get; set; }

    /// <summary>
    /// Kayıt oluşturulma zamanı (UTC).
    /// </summary>
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Kayıt son güncelleme zamanı (UTC).
    /// </summary>
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Tarama işlemi tamamlanma zamanı (UTC).
    /// </summary>
    public DateTime? CompletedAtUtc { get; set; }
}
