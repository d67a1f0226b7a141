// Stand-in for the map site (Google Maps, https://www.google.com/maps) that the scraper engine reads.
// Search pages list the places of map-places.json whose province, district and category the query
// names (Turkish case rules); the list grows in parts as its feed is scrolled, then shows the
// end-of-list text. One match redirects to the place page, none gives a no-results page. More
// searches in a minute than MapSite:SearchesPerMinute redirect to the /sorry/ unusual-traffic page.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace HaritaLead.Stubs;

public static class MapSiteStub
{
    private const int PartSize = 4;
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    private sealed record Place(string Name, string[] Categories, string Province, string District, string Address,
        string? Phone, string? Website, decimal? Rating, int? Reviews, string? Status, double Lat, double Lng)
    {
        public string Cid => Hex(0) + ":" + Hex(8);
        private string Hex(int at) => "0x" + BitConverter.ToUInt64(SHA256.HashData(Encoding.UTF8.GetBytes(Name)), at).ToString("x");
        public string Url => $"/maps/place/{Uri.EscapeDataString(Name).Replace("%20", "+")}/@{Num(Lat)},{Num(Lng)},17z/data=!4m6!3m5!1s{Cid}!8m2!3d{Num(Lat)}!4d{Num(Lng)}";
    }

    public static WebApplication MapMapSite(this WebApplication app)
    {
        var json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "map-places.json"));
        var places = JsonSerializer.Deserialize<Place[]>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web)
            { ReadCommentHandling = JsonCommentHandling.Skip })!;
        var searches = new Queue<DateTime>();

        app.MapGet("/maps/search/{**query}", (HttpContext ctx, string query) =>
        {
            var limit = app.Configuration.GetValue("MapSite:SearchesPerMinute", 60);
            lock (searches)
            {
                while (searches.Count > 0 && searches.Peek() < DateTime.UtcNow.AddMinutes(-1)) searches.Dequeue();
                if (searches.Count >= limit)
                    return Results.Redirect("/sorry/index?continue=" + Uri.EscapeDataString(ctx.Request.Path + ctx.Request.QueryString));
                searches.Enqueue(DateTime.UtcNow);
            }

            var found = Match(places, query);
            if (found.Count == 1) return Results.Redirect(found[0].Url);
            if (found.Count == 0)
                return Page(query, $"<div role=\"main\"><p>Google Haritalar'da \"{Enc(query)}\" bulunamadı.</p></div>");
            var script = "<script>const f=document.querySelector('div[role=\"feed\"]');let busy=false;"
                + "f.addEventListener('scroll',async()=>{if(busy||f.querySelector('.HlvSq')||f.scrollTop+f.clientHeight<f.scrollHeight-20)return;"
                + "busy=true;const r=await fetch(location.pathname.replace('/maps/search/','/maps/search-more/')+'?start='+f.querySelectorAll('div[role=\"article\"]').length);"
                + "f.insertAdjacentHTML('beforeend',await r.text());busy=false;});</script>";
            return Page(query, $"<div role=\"main\"><h1>Sonuçlar</h1><div role=\"feed\" aria-label=\"{Enc(query)} için sonuçlar\" "
                + $"style=\"height:420px;overflow-y:auto\">{Part(found, 0)}</div></div>{script}");
        });

        app.MapGet("/maps/search-more/{**query}", (string query, int start) =>
            Results.Content(Part(Match(places, query), start), "text/html; charset=utf-8"));

        app.MapGet("/maps/place/{**rest}", (HttpContext ctx) =>
        {
            var p = places.FirstOrDefault(x => ctx.Request.Path.Value!.Contains("!1s" + x.Cid + "!"));
            if (p is null) return Results.NotFound();
            var body = new StringBuilder($"<div role=\"main\" aria-label=\"{Enc(p.Name)}\"><h1>{Enc(p.Name)}</h1>");
            if (p.Rating is not null)
                body.Append($"<div class=\"F7nice\"><span aria-hidden=\"true\">{p.Rating.Value.ToString("0.0", Tr)}</span>"
                    + $"<span role=\"img\" aria-label=\"{p.Reviews} yorum\">({p.Reviews?.ToString("N0", Tr)})</span></div>");
            body.Append($"<button jsaction=\"pane.rating.category\">{Enc(p.Categories[0])}</button>");
            if (p.Status is not null) body.Append($"<span class=\"status\">{Enc(p.Status)}</span>");
            body.Append($"<button data-item-id=\"address\" aria-label=\"Adres: {Enc(p.Address)}\"><div>{Enc(p.Address)}</div></button>");
            if (p.Website is not null)
                body.Append($"<a data-item-id=\"authority\" href=\"{p.Website}\" aria-label=\"Web sitesi: {p.Website}\">{new Uri(p.Website).Host}</a>");
            if (p.Phone is not null)
            {
                var digits = new string(p.Phone.Where(char.IsDigit).ToArray());
                body.Append($"<button data-item-id=\"phone:tel:{digits}\" aria-label=\"Telefon: {Enc(p.Phone)}\"><div>{Enc(p.Phone)}</div></button>");
            }
            return Page(p.Name, body.Append("</div>").ToString());
        });

        app.MapGet("/sorry/index", () => Results.Content(
            "<!doctype html><html lang=\"tr\"><head><meta charset=\"utf-8\"><title>Olağan dışı trafik</title></head><body>"
            + "<p>Sistemlerimiz, bilgisayar ağınızdan gelen olağan dışı trafik tespit etti. Lütfen daha sonra tekrar deneyin.</p></body></html>",
            "text/html; charset=utf-8", statusCode: 429));

        return app;
    }

    /// <summary>Places whose province, district and one of whose categories the query names.</summary>
    private static List<Place> Match(Place[] places, string query)
    {
        // Matching requires the province, the district and a category to occur literally,
        // Turkish-lowercased, in the query, with + read as a space; Google Maps ranks results by
        // relevance and can return places without such exact matches.
        var q = query.Replace('+', ' ').ToLower(Tr);
        return places.Where(p => q.Contains(p.Province.ToLower(Tr)) && q.Contains(p.District.ToLower(Tr))
            && p.Categories.Any(c => q.Contains(c.ToLower(Tr)))).ToList();
    }

    /// <summary>The next part of the result list, and the end-of-list text after the last part.</summary>
    private static string Part(List<Place> found, int start)
    {
        var html = new StringBuilder();
        foreach (var p in found.Skip(start).Take(PartSize))
            html.Append($"<div role=\"article\" aria-label=\"{Enc(p.Name)}\" style=\"height:150px\"><a href=\"{p.Url}\" aria-label=\"{Enc(p.Name)}\"></a>"
                + $"<div>{Enc(p.Name)}</div><div>{Enc(p.Categories[0])} · {Enc(p.Address)}</div></div>");
        if (start + PartSize >= found.Count) html.Append("<p class=\"HlvSq\">Listenin sonuna ulaştınız.</p>");
        return html.ToString();
    }

    private static IResult Page(string title, string body) => Results.Content(
        $"<!doctype html><html lang=\"tr\"><head><meta charset=\"utf-8\"><title>{Enc(title)} - Google Haritalar</title></head><body>{body}</body></html>",
        "text/html; charset=utf-8");

    private static string Enc(string s) => WebUtility.HtmlEncode(s);

    private static string Num(double d) => d.ToString("0.0######", CultureInfo.InvariantCulture);
}
