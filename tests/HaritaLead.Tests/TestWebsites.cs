using System.Net.Sockets;
using HaritaLead.Infrastructure.Scraping;
using Microsoft.Extensions.DependencyInjection;

namespace HaritaLead.Tests;

/// <summary>
/// Sends the enrichment client's connections to the business-website stand-in on loopback,
/// whatever host the URL names, so 203.0.113.x sites are served by the stand-in and never dialled.
/// </summary>
public static class TestWebsites
{
    public static void RouteBusinessSitesToStub(IServiceCollection services, string stubBaseUrl)
    {
        var stub = new Uri(stubBaseUrl);
        services.AddHttpClient(WebsiteContactEnricher.HttpClientName)
            .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                ConnectCallback = async (_, ct) =>
                {
                    var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                    try
                    {
                        await socket.ConnectAsync(stub.Host, stub.Port, ct);
                        return new NetworkStream(socket, ownsSocket: true);
                    }
                    catch
                    {
                        socket.Dispose();
                        throw;
                    }
                }
            });
    }
}
