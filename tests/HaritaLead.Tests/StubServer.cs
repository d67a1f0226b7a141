using HaritaLead.Stubs;
using Microsoft.AspNetCore.Builder;

namespace HaritaLead.Tests;

/// <summary>
/// Starts the stand-in host (stubs/) in the test process on a free loopback port.
/// </summary>
public static class StubServer
{
    private static readonly Lazy<Task<WebApplication>> Shared = new(() => StartNewAsync());

    /// <summary>Base address of the stand-in shared by the whole test run, e.g. http://127.0.0.1:41234.</summary>
    public static async Task<string> GetBaseUrlAsync() => BaseUrl(await Shared.Value);

    /// <summary>A separate instance, for tests that need other settings (passed as configuration arguments).</summary>
    public static async Task<WebApplication> StartNewAsync(params string[] args)
    {
        var app = StubHost.Build(["--urls", "http://127.0.0.1:0", .. args]);
        await app.StartAsync();
        return app;
    }

    public static string BaseUrl(WebApplication app) => app.Urls.First().TrimEnd('/');
}
