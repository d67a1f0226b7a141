/*
 * Immutable records for licensing data: a hardware ID snapshot with its display code and machine
 * name, the current licence state, and a cached lease that keeps the payload and signature in
 * Base64 beside the decoded payload and its verification times.
 */
using HaritaLead.Core.Enums;

namespace HaritaLead.Core.Models;

public sealed record HwidSnapshot(
    string RawHwid,
    string DisplayCode,
    string MachineName);

public sealed record LicenseStateInfo(
    bool IsLicensed,
    LicenseValidationStatus Status,
    string Message,
    string? LicenseKeyMasked,
    string? PlanCode,
    int MaxDevices,
    int ActiveDevices,
    DateTime? ExpiresAtUtc,
    DateTime? LeaseUntilUtc,
    DateTime? LastVerifiedAtUtc,
    bool IsOfflineVerification,
    string HwidDisplayCode,
    string MachineName);

public sealed record CachedLease(
    string LicenseKey,
    string AppCode,
    string RawHwid,
    string PayloadBase64,
    string SignatureBase64,
    LicensePayload Payload,
    DateTime VerifiedOnlineAtUtc,
    DateTime LastSeenUtc);
