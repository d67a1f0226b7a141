namespace HaritaLead.Infrastructure;

/// <summary>
/// Altyapı servislerinin uygulama tarafından (appsettings.json) verilen ayarları.
/// </summary>
public sealed class HaritaLeadOptions
{
    public string AppCode { get; set; } = "HARITALEAD";

    public string AppVersion { get; set; } = "1.0.0";

    public string DefaultLicenseServerUrl { get; set; } = "https://license.example";

    /// <summary>
    /// Lisans imzasını doğrulayan Ed25519 açık anahtarı; yapılandırılmadıkça boştur.
    /// </summary>
    public string EmbeddedPublicKeyBase64 { get; set; } = string.Empty;

    /// <summary>
    /// Tarayıcının arama ve işletme sayfalarını açtığı harita sitesinin adresi.
    /// </summary>
    public string MapsBaseUrl { get; set; } = "https://www.google.com";

    public string DatabasePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HaritaLead", "haritalead.db");
}
