// Stand-in for Playwright's browser download host (cdn.playwright.dev and its mirrors), which
// `playwright install chromium` asks for the Chrome for Testing, Chrome Headless Shell and FFmpeg zips.
// Playwright is pointed here with PLAYWRIGHT_DOWNLOAD_HOST. Each zip is built from the request path in
// the layout Playwright unpacks on Linux (x64 or arm64, read from the path, not from this machine); its
// browser executables are shell scripts that start Debian's chromium (package `chromium`) with the
// arguments they are given.
using System.IO.Compression;
using System.Text;

namespace HaritaLead.Stubs;

public static class BrowserDownloadHostStub
{
    private const string DebianChromium = "/usr/bin/chromium";

    public static IEndpointRouteBuilder MapBrowserDownloadHost(this IEndpointRouteBuilder app)
    {
        // builds/cft/{browserVersion}/linux64/chrome-linux64.zip,
        // builds/cft/{browserVersion}/linux-arm64/chrome-headless-shell-linux-arm64.zip, ...
        app.MapGet("/builds/cft/{version}/{platform}/{file}", (string platform, string file) =>
        {
            var folder = file.EndsWith(".zip") ? file[..^4] : "";
            var suffix = "-" + platform;
            if (platform is not ("linux64" or "linux-arm64") || !folder.EndsWith(suffix))
                return Results.NotFound();
            var executable = folder[..^suffix.Length];
            if (executable is not ("chrome" or "chrome-headless-shell"))
                return Results.NotFound();
            return Zip(folder + "/", folder + "/" + executable, $"#!/bin/sh\nexec {DebianChromium} \"$@\"\n");
        });

        // builds/ffmpeg/{revision}/ffmpeg-linux.zip and ffmpeg-linux-arm64.zip, both holding ffmpeg-linux.
        app.MapGet("/builds/ffmpeg/{revision}/{file}", (string file) =>
            file is "ffmpeg-linux.zip" or "ffmpeg-linux-arm64.zip"
                ? Zip(null, "ffmpeg-linux", "#!/bin/sh\necho 'ffmpeg stand-in: video recording is not available' >&2\nexit 1\n")
                : Results.NotFound());
        return app;
    }

    private static IResult Zip(string? folder, string executablePath, string script)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            if (folder != null)
                zip.CreateEntry(folder).ExternalAttributes = Convert.ToInt32("40755", 8) << 16;
            var entry = zip.CreateEntry(executablePath);
            entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
            using var stream = entry.Open();
            stream.Write(Encoding.UTF8.GetBytes(script));
        }
        return Results.File(buffer.ToArray(), "application/zip");
    }
}
