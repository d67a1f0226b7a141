/*
 * License check result holding Base64 payload and signature strings beside an optional parsed
 * payload record.
 */
namespace HaritaLead.Core.Models;

public sealed record LicenseCheckResponse(
    bool Valid,
    string ResultCode,
    string Message,
    string PayloadBase64,
    string SignatureBase64,
    LicensePayload? Payload);

public sealed record LicensePayload(
    Guid LicenseId,
    string AppCode,
    string HwidHash,
    string PlanCode,
    int MaxDevices,
    int ActiveDevices,
    DateTime? ExpiresAtUtc,
    DateTime LeaseUntilUtc,
    string Nonce,
    DateTime IssuedAtUtc);
