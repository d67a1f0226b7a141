using HaritaLead.Core.Enums;

namespace HaritaLead.Core.Models;

/// <summary>
/// Spesifik bir konum ve anahtar kelime kombinasyonu (Örn: "Muğla Sosyal Tesis" veya "Muğla Bodrum Villa").
/// </summary>
public sealed class ScrapeSubQuery
{
    /// <summary>
    /// Benzersiz alt sorgu kimliği.
    /// </summary>
    public Guid Id { get; set; } = Guid.CreateVersion7();

    /// <summary>
    /// Bağlı olduğu ana tarama işinin kimliği.
    /// </summary>
    public Guid JobId { get; set; }

    /// <summary>
    /// Arama yapılan anahtar kelime (Örn: "Sosyal Tesis").
    /// </summary>
    public string Keyword { get; set; } = string.Empty;

    /// <summary>
    /// Aranan il adı.
    /// </summary>
    public string ProvinceName { get; set; } = string.Empty;

    /// <summary>
    /// Aranan ilçe veya semt adı (varsa).
    /// </summary>
    public string DistrictName { get; set; } = string.Empty;

    /// <summary>
    /// İndirme tarayıcısına gönderilen tam arama metni (Örn: "Sosyal Tesis in Muğla, Bodrum, Türkiye").
    /// </summary>
    public string QueryText { get; set; } = string.Empty;

    /// <summary>
    /// Çalıştırma sırası (0, 1, 2...).
    /// </summary>
    public int SequenceOrder { get; set; }

    /// <summary>
    /// Bu alt sorgunun çalışma durumu.
    /// </summary>
    public SubQueryStatus Status { get; set; }

    /// <summary>
    /// Bu spesifik sorgulamayla bulunan işletme sayısı.
    /// </summary>
    public int FoundCount { get; set; }

    /// <summary>
    /// Başlama zamanı (UTC).
    /// </summary>
    public DateTime? StartedAtUtc { get; set; }

    /// <summary>
    /// Tamamlanma zamanı (UTC).
    /// </summary>
    public DateTime? CompletedAtUtc { get; set; }

    /// <summary>
    /// Hata durumunda hata mesajı detayları.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Ana tarama işi navigasyon özelliği.
    /// </summary>
    public ScrapeJob? Job { get; set; }
}
