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

    /// <summary>An empty temporary browsers folder in use until disposed; then the earlier settings come back.</summary>
    public static async Task<TemporaryBrowsersFolder> UseEmptyFolderAsync()
    {
        var folder = new TemporaryBrowsersFolder();
        await UseBrowsersFolderAsync(folder.Path);
        return folder;
    }

    public sealed class TemporaryBrowsersFolder : IDisposable
    {
        private static readonly string[] Names = ["PLAYWRIGHT_DOWNLOAD_HOST", "PLAYWRIGHT_BROWSERS_PATH"];
        private readonly string?[] _saved = Names.Select(Environment.GetEnvironmentVariable).ToArray();

        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "haritalead-tests", "browsers-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            for (var i = 0; i < Names.Length; i++)
                Environment.SetEnvironmentVariable(Names[i], _saved[i]);
            try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
        }
    }
}
