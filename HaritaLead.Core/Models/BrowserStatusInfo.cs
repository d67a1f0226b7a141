/*
 * Immutable record describing a browser install: path, version label and byte size.
 */
namespace HaritaLead.Core.Models;

public sealed record BrowserStatusInfo(
    bool IsInstalled,
    string ExecutablePath,
    string VersionLabel,
    long SizeBytes);
