// Stand-in host for development and tests: one local web server that answers for the outside
// hosts the program talks to (the licence server, the map site, Playwright's browser download
// host and business websites). Each stand-in lives in its own file beside this one.
namespace HaritaLead.Stubs;

public static class StubHost
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.UseBusinessSites();
        app.MapLicenseServer();
        app.MapBrowserDownloadHost();
        app.MapMapSite();
        return app;
    }
}
