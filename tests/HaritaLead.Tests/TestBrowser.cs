using HaritaLead.Core.Interfaces;
using Xunit;

namespace HaritaLead.Tests;

/// <summary>
/// Points Playwright at the download-host stand-in and a browsers folder of the test run, and
/// installs Chromium there once through the program's PlaywrightBrowserManager.
/// </summary>
public static class TestBrowser
{
    public static readonly string SharedBrowsersPath = Path.Combine(Path.GetTempPath(), "haritalead-tests", "ms-playwright");

    public static async Task UseBrowsersFolderAsync(string browsersPath)
    {
        Environment.SetEnvironmentVariable("PLAYWRIGHT_DOWNLOAD_HOST", await StubServer.GetBaseUrlAsync());
        Environment.SetEnvironmentVariable("PLAYWRIGHT_BROWSERS_PATH", browsersPath);
    }

    public static async Task EnsureSharedInstallAsync(IPlaywrightBrowserManager manager)
    {
        await UseBrowsersFolderAsync(SharedBrowsersPath);
        var result = await manager.EnsureInstalledAsync();
        Assert.True(result.IsSuccess, result.Error);
    }
}
