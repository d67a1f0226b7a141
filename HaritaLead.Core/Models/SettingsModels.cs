/*
 * Immutable settings records: AppSettingsModel groups application-wide defaults and nests a
 * ProxyConfig whose credentials may be null.
 */
using HaritaLead.Core.Enums;

namespace HaritaLead.Core.Models;

/// <summary>
/// Host and Port are held even when Enabled is false.
/// </summary>
public sealed record ProxyConfig(
    bool Enabled,
    ProxyProtocol Protocol,
    string Host,
    int Port,
    string? Username,
    string? Password);

public sealed record AppSettingsModel(
    string LicenseServerUrl,
    ScrapeSpeedProfile DefaultSpeedProfile,
    int MaxEnrichmentConcurrency,
    bool ShowBrowserWindow,
    string? DefaultExportFolder,
    ProxyConfig Proxy);
