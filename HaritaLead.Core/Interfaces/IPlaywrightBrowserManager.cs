/*
 * Reports browser status synchronously. It can also install, or verify and repair the browser with
 * an optional forced reinstall, reporting progress as text.
 */
using HaritaLead.Core.Common;
using HaritaLead.Core.Models;

namespace HaritaLead.Core.Interfaces;

public interface IPlaywrightBrowserManager
{
    BrowserStatusInfo GetStatus();

    Task<Result<BrowserStatusInfo>> EnsureInstalledAsync(IProgress<string>? progress = null, CancellationToken ct = default);

    Task<Result<BrowserStatusInfo>> VerifyOrRepairAsync(bool forceReinstall = false, IProgress<string>? progress = null, CancellationToken ct = default);
}
