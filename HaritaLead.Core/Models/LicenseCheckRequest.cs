/*
 * Immutable record of the values a license check sends, including key, Hwid and nonce.
 */
namespace HaritaLead.Core.Models;

public sealed record LicenseCheckRequest(
    string AppCode,
    string LicenseKey,
    string Hwid,
    string MachineName,
    string AppVersion,
    string Nonce);
