/*
 * Licence lifecycle: read the current state, activate a key with an optional server URL, verify
 * with optional offline lease fallback, and deactivate.
 */
using HaritaLead.Core.Common;
using HaritaLead.Core.Models;

namespace HaritaLead.Core.Interfaces;

public interface ILicenseClient
{
    Task<LicenseStateInfo> GetCurrentStateAsync(CancellationToken ct = default);

    Task<LicenseStateInfo> ActivateAsync(string licenseKey, string? serverUrlOverride = null, CancellationToken ct = default);

    Task<LicenseStateInfo> VerifyAsync(bool allowOfflineLeaseFallback = true, CancellationToken ct = default);

    Task<Common.Result> DeactivateAsync(CancellationToken ct = default);
}
