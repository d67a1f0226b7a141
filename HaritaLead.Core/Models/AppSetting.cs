namespace HaritaLead.Core.Models;

/// <summary>
/// Anahtar-değer (Key-Value) çiftiyle depolanan statik uygulama çalışma zamanı ayarları.
/// </summary>
public sealed class AppSetting
{
    /// <summary>
    /// Benzersiz ayar anahtarı adı.
    /// </summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>
    /// Ayar değeri (korumalı ise şifrelenmiş biçimdedir).
    /// </summary>
    public string Value { get; set; } = string.Empty;

    /// <summary>
    /// Gizli ayar bilgilerinin şifrelenip şifrelenmediğini belirten bayrak.
    /// </summary>
    public bool IsProtected { get; set; }

    /// <summary>
    /// Son güncelleme zamanı (UTC).
    /// </summary>
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
}
