/*
 * Checks a base64 payload and signature against the expected app code, HWID hash, nonce and
 * current time. A public key override is optional.
 */
using HaritaLead.Core.Common;
using HaritaLead.Core.Models;

namespace HaritaLead.Core.Interfaces;

public interface IEd25519Verifier
{
    Result<LicensePayload> VerifySignedResponse(
        string payloadBase64,
        string signatureBase64,
        string expectedAppCode,
        string expectedHwidHash,
        string expectedNonce,
        DateTime nowUtc,
        string? publicKeyOverrideBase64 = null);
}
