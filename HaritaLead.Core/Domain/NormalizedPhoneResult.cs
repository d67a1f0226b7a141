using HaritaLead.Core.Enums;

namespace HaritaLead.Core.Domain;

/// <summary>
/// Telefonun sınıflandırılmış ve normalize edilmiş karşılığı.
/// IsValid false ise tür Unknown olur; gösterim alanı ham girdiyi taşıyabilir.
/// </summary>
public sealed record NormalizedPhoneResult(
    bool IsValid,
    string? CanonicalDigits,       // 05xxxxxxxxx ya da 444xxxx gibi yalnızca rakamlardan oluşan form
    string? DisplayFormatted,      // 05XX XXX XX XX veya 444 X XXX gibi gösterim
    PhoneType PhoneType,
    bool IsMobile,
    string? WhatsAppNumber,        // 905xxxxxxxxx (WhatsApp API için E.164 digit)
    string? WhatsAppUrl);          // https://wa.me/905xxxxxxxxx
