// Stands in for the businesses' own websites that enrichment reads (WebsiteContactEnricher).
// A request whose Host is a 203.0.113.x address is answered from business-sites.json: sites
// 203.0.113.10-29 each have a home page (/) linking to a contact page (/iletisim) with the mailto,
// Instagram, Facebook, LinkedIn and wa.me links of their data; 203.0.113.50-53 redirect (302, same
// path on the target), answer with a non-HTML type, fail with an HTTP status or redirect to a
// loopback address, as the data says.
using System.Net;
using System.Text;
using System.Text.Json;

namespace HaritaLead.Stubs;

public static class BusinessSitesStub
{
    private sealed record Page(string[]? Emails, string? Text, string? Instagram, string? Facebook, string? LinkedIn, string? WhatsApp);

    private sealed record Site(string Host, string? Name, Page? Home, Page? Contact, string? Redirect, string? ContentType, int? Status);

    private static readonly Lazy<Dictionary<string, Site>> Sites = new(() => JsonSerializer.Deserialize<Site[]>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "business-sites.json")),
            new JsonSerializerOptions(JsonSerializerDefaults.Web))!
        .ToDictionary(s => s.Host));

    public static WebApplication UseBusinessSites(this WebApplication app)
    {
        app.Use((context, next) => context.Request.Host.Host.StartsWith("203.0.113.", StringComparison.Ordinal)
            ? AnswerAsync(context.Request, context.Response)
            : next(context));
        return app;
    }

    private static Task AnswerAsync(HttpRequest request, HttpResponse response)
    {
        if (!Sites.Value.TryGetValue(request.Host.Host, out var site))
            response.StatusCode = StatusCodes.Status404NotFound;
        else if (site.Redirect is not null)
            response.Redirect(site.Redirect.TrimEnd('/') + request.Path + request.QueryString);
        else if (site.Status is int status)
            response.StatusCode = status;
        else if (site.ContentType is not null)
        {
            response.ContentType = site.ContentType;
            return response.WriteAsync(JsonSerializer.Serialize(new { site.Name, Path = request.Path.Value }));
        }
        else
        {
            var page = request.Path.Value switch { "/" => site.Home, "/iletisim" => site.Contact, _ => null };
            if (page is null)
            {
                response.StatusCode = StatusCodes.Status404NotFound;
                return Task.CompletedTask;
            }

            response.ContentType = "text/html; charset=utf-8";
            return response.WriteAsync(Render(site.Name ?? site.Host, page));
        }

        return Task.CompletedTask;
    }

    private static string Render(string name, Page page)
    {
        var html = new StringBuilder($"<!DOCTYPE html><html lang=\"tr\"><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(name)}</title></head><body>");
        html.Append($"<h1>{WebUtility.HtmlEncode(name)}</h1><nav><a href=\"/\">Ana Sayfa</a> <a href=\"/iletisim\">İletişim</a></nav>");
        foreach (var email in page.Emails ?? [])
            html.Append($"<p><a href=\"mailto:{email}\">{email}</a></p>");
        if (page.Text is not null)
            html.Append($"<p>{WebUtility.HtmlEncode(page.Text)}</p>");
        if (page.Instagram is not null)
            html.Append($"<a href=\"https://www.instagram.com/{page.Instagram}/\">Instagram</a> ");
        if (page.Facebook is not null)
            html.Append($"<a href=\"https://www.facebook.com/{page.Facebook}\">Facebook</a> ");
        if (page.LinkedIn is not null)
            html.Append($"<a href=\"https://www.linkedin.com/{page.LinkedIn}/\">LinkedIn</a> ");
        if (page.WhatsApp is not null)
            html.Append($"<a href=\"https://wa.me/{page.WhatsApp}\">WhatsApp</a>");
        return html.Append("</body></html>").ToString();
    }
}
