/*
 * Turns free-form Turkish phone text into a NormalizedPhoneResult. It first keeps only the digits.
 * Seven-digit 444 numbers are handled at once. Other inputs with a 0090, 90 or missing leading 0
 * are rewritten to the 11-digit 0-leading national form. That form is then classified by its
 * second digit and first four digits. Only mobile numbers get WhatsApp fields. Every invalid
 * result has PhoneType.Unknown and IsMobile false.
 */
using System.Text;
using HaritaLead.Core.Enums;

namespace HaritaLead.Core.Domain;

/// <summary>
/// Türkiye'ye özel telefon normalizasyon ve WhatsApp URL üretici.
/// 
/// Desteklenen girdi formatları:
/// - 05XX XXX XX XX
/// - 05XX-XXX-XX-XX
/// - (05XX) XXX XX XX
/// - 05XXXXXXXXX
/// - 90 5XX XXX XX XX
/// - +90 5XX XXX XX XX
/// - 00905XXXXXXXXX
/// - 444 X XXX (özel numara)
/// 
/// Sınıflandırma:
/// - Mobile  : 05XX
/// - Landline: 02XX/03XX/04XX
/// - Special : 444XXXX, 0850, 0800, 0900
/// - Unknown : Geçersiz
/// </summary>
public static class PhoneNormalizerTr
{
    // ─────────────────────────────────────────────────────────
    // 📱 ANA NORMALİZASYON METODU
    // ─────────────────────────────────────────────────────────

    /// <summary>
    /// Telefonu normalize et ve sınıflandır.
    /// </summary>
    public static NormalizedPhoneResult Normalize(string? rawPhone)
    {
        // Null or blank input returns an invalid result with every string field null. The later
        // invalid exits instead keep the trimmed raw input as the display text.
        if (string.IsNullOrWhiteSpace(rawPhone))
            return new NormalizedPhoneResult(false, null, null, PhoneType.Unknown, false, null, null);

        // Boşluk, tire, ayraç, vb. tüm ayraç karakterleri temizle
        var cleaned = StripFormatting(rawPhone);

        // Reached when the input has characters but no digits, such as "abc".
        if (string.IsNullOrEmpty(cleaned))
            return new NormalizedPhoneResult(false, null, null, PhoneType.Unknown, false, null, null);

        // ── 444 Özel Numara Formatı (7 haneli: 444 + 4 hane) ──
        // Örnek: 4441234 → kanonik: 4441234, gösterim: 444 1 234
        if (cleaned.Length == 7 && cleaned.StartsWith("444", StringComparison.Ordinal))
        {
            // The 444 check runs on the stripped digits before any prefix rewriting. For example,
            // "444 12 34" becomes "4441234" and displays as "444 1 234"; its canonical form has no
            // leading 0.
            var formatted = $"444 {cleaned[3]} {cleaned.Substring(4, 3)}";
            return new NormalizedPhoneResult(
                IsValid: true,
                CanonicalDigits: cleaned,
                DisplayFormatted: formatted,
                PhoneType: PhoneType.Special,
                IsMobile: false,
                null,
                null);
        }

        // ── Uluslararası / Ülke Kodlu Format ──
        if (cleaned.StartsWith("0090", StringComparison.Ordinal) && cleaned.Length == 14)
        {
            // 00905XXXXXXXXX → 05XXXXXXXXX
            cleaned = "0" + cleaned.Substring(4);
        }
        else if (cleaned.StartsWith("90", StringComparison.Ordinal) && cleaned.Length == 12)
        {
            // 905XXXXXXXXX → 05XXXXXXXXX
            cleaned = "0" + cleaned.Substring(2);
        }
        else if (cleaned.Length == 10 && !cleaned.StartsWith('0'))
        {
            // Baştaki 0 düşürülmüş: 5XXXXXXXXX → 05XXXXXXXXX
            cleaned = "0" + cleaned;
        }

        // After rewriting, only 11-digit strings that start with 0 continue. For example, "+90 532
        // 123 45 67" strips to "905321234567" (12 digits, starts with 90) and becomes
        // "05321234567". "5321234567" (10 digits) also becomes "05321234567". Anything else, such
        // as a 9-digit input, fails here with a null canonical value.
        if (cleaned.Length != 11 || !cleaned.StartsWith('0'))
            return new NormalizedPhoneResult(false, null, rawPhone.Trim(), PhoneType.Unknown, false, null, null);

        // ── Mobil hat (05XX) ──
        if (cleaned[1] == '5')
        {
            // Groups the number 4-3-2-2, so "05321234567" displays as "0532 123 45 67". The
            // special and landline branches below use the same grouping.
            var formatted = $"{cleaned.Substring(0, 4)} {cleaned.Substring(4, 3)} {cleaned.Substring(7, 2)} {cleaned.Substring(9, 2)}";
            // Adding "9" in front of the 0-leading number gives the 90 country-code form, so
            // "05321234567" becomes "905321234567". That same string goes into the wa.me URL.
            var wa = "9" + cleaned;
            return new NormalizedPhoneResult(
                IsValid: true,
                CanonicalDigits: cleaned,
                DisplayFormatted: formatted,
                PhoneType: PhoneType.Mobile,
                IsMobile: true,
                WhatsAppNumber: wa,
                WhatsAppUrl: $"https://wa.me/{wa}");
        }

        // ── Özel/Masraflı Numaralar (0850/0800/0900) ──
        var lineCode = cleaned.Substring(0, 4);
        // Matches only these three exact four-digit prefixes. Other 08xx or 09xx numbers fall
        // through to the final invalid return, which keeps the cleaned digits as canonical but
        // still reports the number as invalid.
        if (lineCode == "0850" || lineCode == "0800" || lineCode == "0900")
        {
            var formatted = $"{cleaned.Substring(0, 4)} {cleaned.Substring(4, 3)} {cleaned.Substring(7, 2)} {cleaned.Substring(9, 2)}";
            return new NormalizedPhoneResult(
                IsValid: true,
                CanonicalDigits: cleaned,
                DisplayFormatted: formatted,
                PhoneType: PhoneType.Special,
                IsMobile: false,
                null,
                null);
        }

        // ── Sabit Telefon Hattı (02XX/03XX/04XX) ──
        if (lineCode.StartsWith("02", StringComparison.Ordinal) ||
            lineCode.StartsWith("03", StringComparison.Ordinal) ||
            lineCode.StartsWith("04", StringComparison.Ordinal))
        {
            // Any 02, 03 or 04 prefix counts as a landline; the third and fourth digits are not
            // checked further.
            var formatted = $"{cleaned.Substring(0, 4)} {cleaned.Substring(4, 3)} {cleaned.Substring(7, 2)} {cleaned.Substring(9, 2)}";
            return new NormalizedPhoneResult(
                IsValid: true,
                CanonicalDigits: cleaned,
                DisplayFormatted: formatted,
                PhoneType: PhoneType.Landline,
                IsMobile: false,
                null,
                null);
        }

        // Bilinen bir hat sınıfına uymuyorsa geçersiz say
        return new NormalizedPhoneResult(false, cleaned, rawPhone.Trim(), PhoneType.Unknown, false, null, null);
    }

    /// <summary>
    /// Keeps every character for which char.IsDigit is true and drops the rest, so "(0532)
    /// 123-45-67" becomes "05321234567" and a leading "+" vanishes. Non-ASCII Unicode digits are
    /// kept too, but they never equal '0', '4' or '5', so they fail the prefix checks.
    /// </summary>
    private static string StripFormatting(string input)
    {
        // The input length is an upper bound on the output, so the builder never has to grow.
        var sb = new StringBuilder(input.Length);
        foreach (var c in input)
        {
            if (char.IsDigit(c)) sb.Append(c);
        }
        return sb.ToString();
    }
}
