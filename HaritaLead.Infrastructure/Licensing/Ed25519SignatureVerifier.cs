/*
 * Checks a signed licence response in a fixed order. First both parts must be present and all
 * three base64 values must decode. Next the Ed25519 signature over the raw payload bytes must
 * verify. Only then is the payload parsed as JSON and its fields compared with the expected app
 * code, hardware hash and nonce, with the expiry and lease times required to lie ahead of nowUtc.
 * The first failing check returns a Failure result with a message; no exception reaches the
 * caller. Because the signature is checked before parsing, the field checks only ever see signed
 * bytes.
 */
using System.Text.Json;
using HaritaLead.Core.Common;
using HaritaLead.Core.Interfaces;
using HaritaLead.Core.Models;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace HaritaLead.Infrastructure.Licensing;

/// <summary>
/// Sunucudan gelen imzalı lisans yanıtını Ed25519 ile doğrular. .NET'in System.Security.Cryptography
/// Ed25519 desteği sınırlı olduğu için BouncyCastle kullanılıyor.
/// </summary>
public sealed class Ed25519SignatureVerifier : IEd25519Verifier
{
    private readonly HaritaLeadOptions _options;

    /// <summary>İmzalı lisans yükünü çözümlemek için kullanılan JSON ayarları.</summary>
    public static readonly JsonSerializerOptions CanonicalJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never,
        WriteIndented = false
    };

    public Ed25519SignatureVerifier(HaritaLeadOptions options)
    {
        _options = options;
    }

    public Result<LicensePayload> VerifySignedResponse(
        string payloadBase64,
        string signatureBase64,
        string expectedAppCode,
        string expectedHwidHash,
        string expectedNonce,
        DateTime nowUtc,
        string? publicKeyOverrideBase64 = null)
    {
        if (string.IsNullOrWhiteSpace(payloadBase64) || string.IsNullOrWhiteSpace(signatureBase64))
        {
            return Result<LicensePayload>.Failure("Lisans sunucu yanıtı imza veya yük içermiyor.");
        }

        // A non-blank override key takes precedence; otherwise the embedded key from the options
        // is used.
        var publicKeyBase64 = string.IsNullOrWhiteSpace(publicKeyOverrideBase64) ? _options.EmbeddedPublicKeyBase64 : publicKeyOverrideBase64!;

        byte[] payloadBytes;
        byte[] signatureBytes;
        byte[] publicKeyBytes;
        try
        {
            payloadBytes = Convert.FromBase64String(payloadBase64);
            signatureBytes = Convert.FromBase64String(signatureBase64);
            publicKeyBytes = Convert.FromBase64String(publicKeyBase64);
        }
        catch
        {
            return Result<LicensePayload>.Failure("Lisans imza verisi geçersiz Base64 formatında.");
        }

        try
        {
            // Any exception in this block, such as from key bytes of the wrong length, is reported
            // as an invalid public key rather than as a failed signature.
            var publicKey = new Ed25519PublicKeyParameters(publicKeyBytes, 0);
            var verifier = new Ed25519Signer();
            verifier.Init(false, publicKey);
            verifier.BlockUpdate(payloadBytes, 0, payloadBytes.Length);
            if (!verifier.VerifySignature(signatureBytes))
            {
                return Result<LicensePayload>.Failure("Ed25519 lisans imzası doğrulanamadı.");
            }
        }
        catch
        {
            return Result<LicensePayload>.Failure("Ed25519 ortak anahtarı geçersiz.");
        }

        LicensePayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<LicensePayload>(payloadBytes, CanonicalJsonOptions);
        }
        catch
        {
            return Result<LicensePayload>.Failure("İmzalı lisans yükü çözümlenemedi.");
        }

        if (payload is null)
        {
            return Result<LicensePayload>.Failure("Lisans yükü boş.");
        }

        // Only the expected app code is trimmed, and the comparison ignores case. The hardware
        // hash is also compared case-insensitively, so upper- and lowercase hex match.
        if (!string.Equals(payload.AppCode, expectedAppCode.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return Result<LicensePayload>.Failure("Lisans anahtarı bu uygulama için geçerli değil.");
        }

        if (!string.Equals(payload.HwidHash, expectedHwidHash, StringComparison.OrdinalIgnoreCase))
        {
            return Result<LicensePayload>.Failure("Lisans bu bilgisayarın HWID kimliği ile eşleşmiyor.");
        }

        // An empty expected nonce skips this check; otherwise the nonce must match exactly,
        // including case.
        if (!string.IsNullOrEmpty(expectedNonce) && !string.Equals(payload.Nonce, expectedNonce, StringComparison.Ordinal))
        {
            return Result<LicensePayload>.Failure("Lisans yanıtı güvenlik nonce değeri uyuşmuyor.");
        }

        // A time equal to nowUtc already counts as expired. A null ExpiresAtUtc means no expiry,
        // but the lease time is always checked.
        if (payload.ExpiresAtUtc.HasValue && payload.ExpiresAtUtc.Value <= nowUtc)
        {
            return Result<LicensePayload>.Failure("Lisans süresi dolmuştur.");
        }

        if (payload.LeaseUntilUtc <= nowUtc)
        {
            return Result<LicensePayload>.Failure("Çevrimdışı çalışma (lease) süresi dolmuştur.");
        }

        return Result<LicensePayload>.Success(payload);
    }
}
