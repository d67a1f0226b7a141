/*
 * Finds, installs and test-launches the Playwright Chromium build used for scraping. GetStatus
 * locates the executable, first by asking Playwright for its path and then by scanning the
 * browsers folder, and reports the revision folder name and its size. EnsureInstalledAsync returns
 * at once when that check passes. Otherwise VerifyOrRepairAsync, serialized by _installLock, runs
 * Playwright's install command when needed and then launches headless Chromium to confirm it
 * starts.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using HaritaLead.Core.Common;
using HaritaLead.Core.Interfaces;
using HaritaLead.Core.Models;
using Microsoft.Playwright;

namespace HaritaLead.Infrastructure.Scraping;

/// <summary>
/// Playwright Chromium binary'sini kullanıcı profil klasöründe doğrular ve gerekirse indirir (first-run install).
/// Kurulum ağı bir kez indirir; sonraki açılışlar offline çalışır.
/// </summary>
public sealed class PlaywrightBrowserManager : IPlaywrightBrowserManager
{
    /// <summary>
    /// One permit, so two callers never run the installer or the verification launch at the same
    /// time.
    /// </summary>
    private readonly SemaphoreSlim _installLock = new(1, 1);

    /// <summary>
    /// Synchronous, and can block while Playwright starts. The label is the executable's
    /// grandparent folder: for ms-playwright/chromium-1200/chrome-win64/chrome.exe it is
    /// chromium-1200. The size sums every file below that folder.
    /// </summary>
    public BrowserStatusInfo GetStatus()
    {
        var exePath = FindChromiumExecutable(ResolvePlaywrightRoot());
        if (exePath == null || !File.Exists(exePath))
        {
            return new BrowserStatusInfo(false, null, null, 0);
        }

        var revisionDir = Directory.GetParent(exePath)?.Parent;
        var label = revisionDir?.Name ?? "Chromium";
        var sizeBytes = revisionDir?.Exists == true ? CalculateDirectorySize(revisionDir) : 0L;

        return new BrowserStatusInfo(true, exePath, label, sizeBytes);
    }

    /// <summary>
    /// Fast path without the lock. When the executable is found, no launch check is made.
    /// </summary>
    public async Task<Result<BrowserStatusInfo>> EnsureInstalledAsync(IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var status = GetStatus();
        if (status.IsInstalled)
        {
            progress?.Report("Chromium motoru hazır (" + status.VersionLabel + ").");
            return Result<BrowserStatusInfo>.Success(status);
        }

        return await VerifyOrRepairAsync(forceReinstall: false, progress, ct);
    }

    public async Task<Result<BrowserStatusInfo>> VerifyOrRepairAsync(bool forceReinstall = false, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // Waited on outside the try, so a cancelled wait throws without reaching the Release in
        // finally for a permit never taken.
        await _installLock.WaitAsync(ct);
        try
        {
            var initialStatus = GetStatus();
            // Re-checked under the lock, so a caller that waited behind a finished install does
            // not download again unless forced.
            if (!initialStatus.IsInstalled || forceReinstall)
            {
                progress?.Report("Playwright Chromium motoru indiriliyor (ilk açılışta tek seferlik)...");
                
                // Runs Playwright's install command in-process on a pool thread. ct is checked
                // only before it starts, so a running install is not aborted.
                var installCode = await Task.Run(() =>
                {
                    ct.ThrowIfCancellationRequested();
                    return Microsoft.Playwright.Program.Main(new[] { "install", "chromium" });
                }, ct);

                if (installCode != 0)
                {
                    return Result<BrowserStatusInfo>.Failure($"Chromium kurulumu tamamlanamadı (çıkış kodu: {installCode}). İnternet bağlantınızı kontrol edin.");
                }
            }

            progress?.Report("Chromium motoru başlatılarak doğrulanıyor...");
            
            // The launch check also runs when the browser was already installed. A null
            // ExecutablePath lets Playwright use its own default.
            using var playwright = await Playwright.CreateAsync();
            var exePath = playwright.Chromium.ExecutablePath;
            
            IBrowser browser = await playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions
            {
                Headless = true,
                ExecutablePath = File.Exists(exePath) ? exePath : null
            });

            try
            {
                var version = browser.Version;
                await browser.CloseAsync();

                // Status is read again so path and size reflect any new install. IsInstalled is
                // forced true because the launch just succeeded; the label becomes "v" plus the
                // browser version, or the folder name if the version is blank.
                var finalStatus = GetStatus();
                var result = finalStatus with
                {
                    IsInstalled = true,
                    VersionLabel = string.IsNullOrWhiteSpace(version) ? finalStatus.VersionLabel : "v" + version
                };

                progress?.Report("Chromium motoru hazır (" + result.VersionLabel + ").");
                return Result<BrowserStatusInfo>.Success(result);
            }
            finally
            {
                // In finally, so the browser is released even if reading the version or CloseAsync
                // throws.
                await browser.DisposeAsync();
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller, while every other error becomes a Failure
            // result.
            throw;
        }
        catch (Exception ex)
        {
            return Result<BrowserStatusInfo>.Failure("Chromium doğrulama/kurulum hatası: " + ex.Message);
        }
        finally
        {
            _installLock.Release();
        }
    }

    private static string ResolvePlaywrightRoot()
    {
        // Uses the variable unless it is blank or "0", in which case the LocalApplicationData
        // fallback below applies.
        var envRoot = Environment.GetEnvironmentVariable("PLAYWRIGHT_BROWSERS_PATH");
        if (!string.IsNullOrWhiteSpace(envRoot) && envRoot != "0")
            return envRoot;

        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localAppData, "ms-playwright");
    }

    private static string? FindChromiumExecutable(string rootDir)
    {
        try
        {
            using var playwright = Playwright.CreateAsync().GetAwaiter().GetResult();
            var path = playwright.Chromium.ExecutablePath;
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                return path;
        }
        catch
        {
            // Sessiz devam, klasör taramasına geç
        }

        if (!Directory.Exists(rootDir))
            return null;

        var chromiumDirs = Directory.GetDirectories(rootDir, "chromium-*");
        // Folders are sorted by name in descending order, so chromium-1200 is tried before
        // chromium-1100. The order is textual, so chromium-999 would come before both.
        foreach (var dir in chromiumDirs.OrderByDescending(d => d, StringComparer.OrdinalIgnoreCase))
        {
            // The chrome-win64 layout is tried first, then chrome-win. The first folder with
            // either executable wins.
            var winExe = Path.Combine(dir, "chrome-win64", "chrome.exe");
            if (File.Exists(winExe)) return winExe;

            var legacyExe = Path.Combine(dir, "chrome-win", "chrome.exe");
            if (File.Exists(legacyExe)) return legacyExe;
        }

        return null;
    }

    private static long CalculateDirectorySize(DirectoryInfo dir)
    {
        try
        {
            // Any IO or access error yields 0, not a partial sum.
            return dir.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }
        catch
        {
            return 0;
        }
    }
}
