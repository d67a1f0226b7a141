/*
 * Activates, verifies and deactivates a license key bound to this machine's hardware ID through an
 * HTTP API, and turns each outcome into a LicenseStateInfo. Activation and verification share
 * ExecuteServerCheckAsync. It posts the key with a fresh nonce and checks the Ed25519-signed
 * payload against the app code, the hardware hash and that nonce. If the check passes, it caches
 * the response as a lease. During verification, an unreachable server or an empty reply can fall
 * back to the cached lease. The lease's signature is checked again offline, and clocks set back
 * more than five minutes are rejected. Denials that count as permanent delete the cached lease.
 */
using System.Net.Http.Json;
using System.Text.Json;
using HaritaLead.Core.Common;
using HaritaLead.Core.Domain;
using HaritaLead.Core.Enums;
using HaritaLead.Core.Interfaces;
using HaritaLead.Core.Models;

namespace HaritaLead.Infrastructure.Licensing;

public sealed class Project06LicenseClient : ILicenseClient
{
    private IHttpClientFactory _httpClientFactory;

    private IHwidCollector _hwidCollector;

    private IEd25519Verifier _signatureVerifier;

    private ILocalLeaseStore _leaseStore;

    private ISettingsStore _settingsStore;

    private HaritaLeadOptions _options;

    public const string HttpClientName = "QuaveTecLicenseApi";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public Project06LicenseClient(IHttpClientFactory httpClientFactory, IHwidCollector hwidCollector, IEd25519Verifier signatureVerifier, ILocalLeaseStore leaseStore, ISettingsStore settingsStore, HaritaLeadOptions options)
    {
        _httpClientFactory = httpClientFactory;
        _hwidCollector = hwidCollector;
        _signatureVerifier = signatureVerifier;
        _leaseStore = leaseStore;
        _settingsStore = settingsStore;
        _options = options;
    }

    public async Task<LicenseStateInfo> GetCurrentStateAsync(CancellationToken ct = default)
    {
        HwidSnapshot hwid = _hwidCollector.Collect();
        if ((await _leaseStore.GetAsync(ct)) == null)
        {
            // Without a cached lease no request is sent; the returned state still carries the
            // machine's display code and name for the activation screen.
            return new LicenseStateInfo(false, LicenseValidationStatus.NotActivated, "Uygulamayı kullanmak için lisans anahtarınızı aktifleştirin.", null, null, 0, 0, null, null, null, IsOfflineVerification: false, hwid.DisplayCode, hwid.MachineName);
        }
        return await VerifyAsync(allowOfflineLeaseFallback: true, ct);
    }

    public async Task<LicenseStateInfo> ActivateAsync(string licenseKey, string? serverUrlOverride = null, CancellationToken ct = default)
    {
        HwidSnapshot hwid = _hwidCollector.Collect();
        string normalizedKey = LicenseKeyNormalizer.Normalize(licenseKey);
        if (!LicenseKeyNormalizer.IsValidFormat(normalizedKey))
        {
            // A malformed key is rejected before settings are loaded or any request is made.
            return BuildFailureState(LicenseValidationStatus.InvalidKey, "Lisans anahtarı XXXX-XXXX-XXXX-XXXX formatında olmalıdır.", hwid, normalizedKey);
        }
        AppSettingsModel settings = await _settingsStore.LoadAsync(ct);
        // An override URL takes priority over the saved one; either is trimmed and loses trailing
        // slashes so the API path can be appended directly.
        string serverBaseUrl = (!string.IsNullOrWhiteSpace(serverUrlOverride) ? serverUrlOverride.Trim().TrimEnd('/') : settings.LicenseServerUrl.Trim().TrimEnd('/'));
        // A differing override is saved before the request is sent, so later verify and deactivate
        // calls use it even if this activation fails.
        if (!string.IsNullOrWhiteSpace(serverUrlOverride) && !string.Equals(settings.LicenseServerUrl, serverBaseUrl, StringComparison.OrdinalIgnoreCase))
        {
            await _settingsStore.SaveAsync(settings with
            {
                LicenseServerUrl = serverBaseUrl
            }, ct);
        }
        // No cached lease is passed and fallback is off, so any network failure during activation
        // ends as NetworkError.
        return await ExecuteServerCheckAsync("activate", serverBaseUrl, normalizedKey, hwid, allowOfflineFallback: false, null, ct);
    }

    public async Task<LicenseStateInfo> VerifyAsync(bool allowOfflineLeaseFallback = true, CancellationToken ct = default)
    {
        HwidSnapshot hwid = _hwidCollector.Collect();
        CachedLease cached = await _leaseStore.GetAsync(ct);
        if (cached == null)
        {
            return BuildFailureState(LicenseValidationStatus.NotActivated, "Kayıtlı lisans bulunamadı. Lütfen aktivasyon yapın.", hwid, null);
        }
        // Rejects a clock more than five minutes behind the last-seen time, before any network
        // call; for example, with last seen at 12:00, a time of 11:54 fails and 11:56 passes.
        if (DateTime.UtcNow < cached.LastSeenUtc.AddMinutes(-5.0))
        {
            return BuildFailureState(LicenseValidationStatus.ClockTampered, "Sistem saati geri alınmış görünüyor. Lütfen saat ayarını düzeltip internet üzerinden doğrulayın.", hwid, cached.LicenseKey);
        }
        string serverBaseUrl = (await _settingsStore.LoadAsync(ct)).LicenseServerUrl.Trim().TrimEnd('/');
        // The cached lease is passed along so a failed request can fall back to it when
        // allowOfflineLeaseFallback is true.
        return await ExecuteServerCheckAsync("verify", serverBaseUrl, cached.LicenseKey, hwid, allowOfflineLeaseFallback, cached, ct);
    }

    public async Task<Result> DeactivateAsync(CancellationToken ct = default)
    {
        CachedLease cached = await _leaseStore.GetAsync(ct);
        if (cached == null)
        {
            // With no local lease there is nothing to release, so the server is not contacted.
            return Result.Success();
        }
        HwidSnapshot hwid = _hwidCollector.Collect();
        string serverBaseUrl = (await _settingsStore.LoadAsync(ct)).LicenseServerUrl.Trim().TrimEnd('/');
        try
        {
            using HttpResponseMessage resp = await _httpClientFactory.CreateClient(HttpClientName).PostAsJsonAsync($"{serverBaseUrl}/api/v1/licenses/deactivate", new LicenseCheckRequest(_options.AppCode, cached.LicenseKey, hwid.RawHwid, hwid.MachineName, _options.AppVersion, Guid.NewGuid().ToString("N")[..16]), JsonOptions, ct);
            LicenseCheckResponse licenseCheckResponse = await resp.Content.ReadFromJsonAsync<LicenseCheckResponse>(JsonOptions, ct);
            // The local lease is cleared once a body has been read, whatever the server answered;
            // if sending or reading throws, the catch below clears it as well.
            await _leaseStore.ClearAsync(ct);
            if (!resp.IsSuccessStatusCode || licenseCheckResponse == null)
            {
                return Result.Failure("Sunucudan cihaz kaldırma onayı alınamadı ancak yerel lisans temizlendi.");
            }
            // The server's Valid flag reports whether it accepted the device removal; its message
            // is passed on when it did not.
            return licenseCheckResponse.Valid ? Result.Success() : Result.Failure(licenseCheckResponse.Message);
        }
        catch (Exception ex)
        {
            await _leaseStore.ClearAsync(ct);
            return Result.Failure("Sunucuya ulaşılamadı (" + ex.Message + "); yerel lisans temizlendi.");
        }
    }

    private async Task<LicenseStateInfo> ExecuteServerCheckAsync(string actionSegment, string serverBaseUrl, string normalizedKey, HwidSnapshot hwid, bool allowOfflineFallback, CachedLease? cached, CancellationToken ct)
    {
        // The first 16 hex digits of a new GUID. The same value goes into the request and to the
        // verifier, which ties the signed reply to this request.
        string nonce = Guid.NewGuid().ToString("N")[..16];
        // The hash the signed payload is expected to contain, computed from the raw hardware ID
        // and the app code.
        string expectedHwidHash = _hwidCollector.ComputeServerHwidHash(hwid.RawHwid, _options.AppCode);
        // One timestamp serves the signature check, both stored lease times and the success state,
        // so they all agree.
        DateTime nowUtc = DateTime.UtcNow;
        try
        {
            using HttpResponseMessage response = await _httpClientFactory.CreateClient(HttpClientName).PostAsJsonAsync($"{serverBaseUrl}/api/v1/licenses/{actionSegment}", new LicenseCheckRequest(_options.AppCode, normalizedKey, hwid.RawHwid, hwid.MachineName, _options.AppVersion, nonce), JsonOptions, ct);
            LicenseCheckResponse body = await response.Content.ReadFromJsonAsync<LicenseCheckResponse>(JsonOptions, ct);
            if (body == null)
            {
                // An empty body is handled like a connection failure and may fall back to the
                // cached lease.
                return TryFallbackOrFail(allowOfflineFallback, cached, expectedHwidHash, nowUtc, hwid, "Lisans sunucusundan geçersiz yanıt alındı.");
            }
            if (!body.Valid)
            {
                LicenseValidationStatus status = MapResultCode(body.ResultCode);
                // Denials judged permanent delete the cached lease, so later startups report not
                // activated; other denials keep it for a later attempt.
                if (IsPermanentOrRevokedDenial(status))
                {
                    await _leaseStore.ClearAsync(ct);
                }
                return BuildFailureState(status, body.Message, hwid, normalizedKey);
            }
            if (string.IsNullOrWhiteSpace(body.PayloadBase64) || string.IsNullOrWhiteSpace(body.SignatureBase64))
            {
                // A valid answer lacking either Base64 field is reported as SignatureInvalid, and
                // the existing lease is left untouched.
                return BuildFailureState(LicenseValidationStatus.SignatureInvalid, "Sunucu yanıtı Ed25519 imzası içermiyor.", hwid, normalizedKey);
            }
            Result<LicensePayload> verification = _signatureVerifier.VerifySignedResponse(body.PayloadBase64, body.SignatureBase64, _options.AppCode, expectedHwidHash, nonce, nowUtc, null);
            if (!verification.IsSuccess || verification.Value == null)
            {
                return BuildFailureState(LicenseValidationStatus.SignatureInvalid, verification.Error ?? "Lisans imzası doğrulanamadı.", hwid, normalizedKey);
            }
            // The same nowUtc fills both trailing timestamps of the lease, marking it as just
            // verified online and just seen.
            CachedLease value = new CachedLease(normalizedKey, _options.AppCode, hwid.RawHwid, body.PayloadBase64, body.SignatureBase64, verification.Value, nowUtc, nowUtc);
            await _leaseStore.SaveAsync(value, ct);
            return BuildSuccessState(normalizedKey, verification.Value, isOffline: false, nowUtc, hwid);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller instead of becoming a network-error state or
            // an offline fallback.
            throw;
        }
        catch (Exception ex2)
        {
            // Any other failure, such as an HTTP, connection or JSON error, goes to the offline
            // fallback with the exception text in the message.
            return TryFallbackOrFail(allowOfflineFallback, cached, expectedHwidHash, nowUtc, hwid, "Lisans sunucusuna bağlanılamadı: " + ex2.Message);
        }
    }

    private LicenseStateInfo TryFallbackOrFail(bool allowOfflineFallback, CachedLease? cached, string expectedHwidHash, DateTime nowUtc, HwidSnapshot hwid, string networkErrorMessage)
    {
        if (allowOfflineFallback && cached != null)
        {
            // Repeats the five-minute clock check against the nowUtc taken for this attempt, since
            // the request may have run for some time.
            if (nowUtc < cached.LastSeenUtc.AddMinutes(-5.0))
            {
                return BuildFailureState(LicenseValidationStatus.ClockTampered, "Saat uyuşmazlığı tespit edildi. İnternet üzerinden yeniden doğrulama gerekiyor.", hwid, cached.LicenseKey);
            }
            // Null is passed for the nonce here; the cached payload must still match the app code
            // and this machine's current hardware hash, so a lease copied from another machine
            // fails.
            Result<LicensePayload> cachedVerify = _signatureVerifier.VerifySignedResponse(cached.PayloadBase64, cached.SignatureBase64, _options.AppCode, expectedHwidHash, null, nowUtc, null);
            if (cachedVerify.IsSuccess && cachedVerify.Value != null)
            {
                // The reported last-verified time is when the lease was last confirmed online, not
                // the time of this offline check.
                return BuildSuccessState(cached.LicenseKey, cachedVerify.Value, isOffline: true, cached.VerifiedOnlineAtUtc, hwid);
            }
        }
        // Reached when fallback is off, no lease is cached, or the cached signature fails; the key
        // is masked only when a lease exists.
        return BuildFailureState(LicenseValidationStatus.NetworkError, networkErrorMessage, hwid, cached?.LicenseKey);
    }

    private static LicenseValidationStatus MapResultCode(string? resultCode)
    {
        // Codes are compared without case; a null or unrecognized code becomes InvalidKey, which
        // also counts as a permanent denial.
        return resultCode?.ToUpperInvariant() switch
        {
            "INVALID_KEY" => LicenseValidationStatus.InvalidKey,
            "APP_MISMATCH" => LicenseValidationStatus.AppMismatch,
            "EXPIRED" => LicenseValidationStatus.Expired,
            "SUSPENDED" => LicenseValidationStatus.Suspended,
            "REVOKED" => LicenseValidationStatus.Revoked,
            "DEVICE_LIMIT_REACHED" => LicenseValidationStatus.DeviceLimitReached,
            "HWID_NOT_BOUND" => LicenseValidationStatus.HwidNotBound,
            _ => LicenseValidationStatus.InvalidKey,
        };
    }

    private static bool IsPermanentOrRevokedDenial(LicenseValidationStatus status)
    {
        // Depends on the enum's declaration order: every status declared between InvalidKey and
        // Revoked counts, plus HwidNotBound.
        if ((status >= LicenseValidationStatus.InvalidKey && status <= LicenseValidationStatus.Revoked) || status == LicenseValidationStatus.HwidNotBound)
        {
            return true;
        }
        return false;
    }

    private static LicenseStateInfo BuildSuccessState(string licenseKey, LicensePayload payload, bool isOffline, DateTime lastVerifiedUtc, HwidSnapshot hwid)
    {
        // The key is masked before it goes into the state; plan, device counts and dates are
        // copied from the verified payload.
        return new LicenseStateInfo(IsLicensed: true, isOffline ? LicenseValidationStatus.ValidOfflineLease : LicenseValidationStatus.Valid, isOffline ? "Çevrimdışı imzalı Ed25519 lease aktif." : "Lisans QuaveTec ile doğrulandı.", LicenseKeyNormalizer.Mask(licenseKey), payload.PlanCode, payload.MaxDevices, payload.ActiveDevices, payload.ExpiresAtUtc, payload.LeaseUntilUtc, lastVerifiedUtc, isOffline, hwid.DisplayCode, hwid.MachineName);
    }

    private static LicenseStateInfo BuildFailureState(LicenseValidationStatus status, string message, HwidSnapshot hwid, string? licenseKey)
    {
        // Failure states carry no plan or dates; device counts are zero and the key is masked, or
        // null when blank.
        return new LicenseStateInfo(false, status, message, string.IsNullOrWhiteSpace(licenseKey) ? null : LicenseKeyNormalizer.Mask(licenseKey), null, 0, 0, null, null, null, IsOfflineVerification: false, hwid.DisplayCode, hwid.MachineName);
    }
}
