using System.Net;
using System.Net.Sockets;
using HaritaLead.Core.Interfaces;
using Xunit;

namespace HaritaLead.Tests;

public class BrowserManagerTests
{
    [Fact]
    public async Task Install_downloads_launches_and_reports_the_browser()
    {
        using var folder = await TestBrowser.UseEmptyFolderAsync();
        await using var services = await TestServices.CreateAsync();
        var manager = services.Get<IPlaywrightBrowserManager>();
        Assert.False(manager.GetStatus().IsInstalled);

        var progress = new ProgressLog();
        var result = await manager.EnsureInstalledAsync(progress);

        Assert.True(result.IsSuccess, result.Error);
        Assert.True(result.Value!.IsInstalled);
        Assert.Matches(@"^v\d+\.", result.Value.VersionLabel);
        Assert.StartsWith(folder.Path, result.Value.ExecutablePath);
        Assert.True(File.Exists(result.Value.ExecutablePath));
        Assert.Contains(progress, line => line.StartsWith("Chromium motoru hazır (v"));
        var status = manager.GetStatus();
        Assert.True(status.IsInstalled);
        Assert.Equal(result.Value.ExecutablePath, status.ExecutablePath);
    }

    [Fact]
    public async Task Forced_repair_installs_a_removed_part_again_and_verifies()
    {
        using var folder = await TestBrowser.UseEmptyFolderAsync();
        await using var services = await TestServices.CreateAsync();
        var manager = services.Get<IPlaywrightBrowserManager>();
        Assert.True((await manager.EnsureInstalledAsync()).IsSuccess);
        var headlessShell = Assert.Single(Directory.GetDirectories(folder.Path, "chromium_headless_shell-*"));
        Directory.Delete(headlessShell, recursive: true);

        var result = await manager.VerifyOrRepairAsync(forceReinstall: true);

        Assert.True(result.IsSuccess, result.Error);
        Assert.True(File.Exists(Path.Combine(headlessShell, "INSTALLATION_COMPLETE")));
        Assert.True(manager.GetStatus().IsInstalled);
    }

    [Fact]
    public async Task Install_fails_with_the_managers_message_when_the_download_host_is_unreachable()
    {
        using var folder = await TestBrowser.UseEmptyFolderAsync();
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        Environment.SetEnvironmentVariable("PLAYWRIGHT_DOWNLOAD_HOST", $"http://127.0.0.1:{port}");
        await using var services = await TestServices.CreateAsync();
        var manager = services.Get<IPlaywrightBrowserManager>();

        var result = await manager.EnsureInstalledAsync();

        Assert.False(result.IsSuccess);
        Assert.StartsWith("Chromium kurulumu tamamlanamadı", result.Error);
        Assert.False(manager.GetStatus().IsInstalled);
    }

    private sealed class ProgressLog : List<string>, IProgress<string>
    {
        public void Report(string value)
        {
            lock (this) Add(value);
        }
    }
}
