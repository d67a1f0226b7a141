/*
 * Scrapes one grid query from the map site with Chromium through Playwright. It launches the
 * executable PlaywrightBrowserManager reports (headless unless the settings show the window, through
 * the proxy when one is enabled) and opens {MapsBaseUrl}/maps/search/{query}. A result list is
 * scrolled until its end-of-list text appears or it stops growing; a single result lands on the
 * place page itself; anything else has no results. Each place page is then opened and read into a
 * RawMapPlaceItem that is handed to the callback. An unusual-traffic (/sorry/) page throws
 * MapsRateLimitDetectedException. Cancellation closes the browser, so a pending step ends at once.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using HaritaLead.Core.Common;
using HaritaLead.Core.Domain;
using HaritaLead.Core.Enums;
using HaritaLead.Core.Interfaces;
using HaritaLead.Core.Models;
using Microsoft.Playwright;

namespace HaritaLead.Infrastructure.Scraping;

/// <summary>
/// Harita sitesinde tek bir grid sorgusunu tarar: sonuç listesini kaydırarak yükler, her işletme sayfasını açıp
/// alanlarını okur ve kayıt için geri çağrıya iletir.
/// </summary>
public sealed partial class PlaywrightMapsScraperEngine : IMapsScraperEngine
{
    private const string FeedSelector = "div[role='feed']";
    private const string PlaceLinkSelector = "div[role='feed'] a[href*='/maps/place/']";
    private const string EndOfListText = "Listenin sonuna ulaştınız";
    /// <summary>Bu kadar kaydırmada liste büyümezse sonuna gelindiği kabul edilir.</summary>
    private const int MaxStagnantScrolls = 3;

    private readonly IPlaywrightBrowserManager _browserManager;
    private readonly HaritaLeadOptions _options;

    public PlaywrightMapsScraperEngine(IPlaywrightBrowserManager browserManager, HaritaLeadOptions options)
    {
        _browserManager = browserManager;
        _options = options;
    }

    /// <summary>
    /// Reads latitude and longitude from the !3d and !4d parts of a place URL; for example
    /// ...!3d41.0082!4d28.9784 gives 41.0082 and 28.9784, and a URL without both parts gives no
    /// match.
    /// </summary>
    [GeneratedRegex(@"!3d(-?\d+(?:\.\d+)?)!4d(-?\d+(?:\.\d+)?)")]
    private static partial Regex CoordinatesRegex();

    [GeneratedRegex("(Geçici|Kalıcı) olarak kapalı")]
    private static partial Regex ClosedStatusRegex();

    /// <summary>
    /// Returns how many places were handed to onPlaceDiscovered, not how many links were found: a
    /// page whose heading has no text is skipped and not counted, and a search with neither a list
    /// nor a place page returns 0 without calling it.
    /// </summary>
    public async Task<int> ScrapeQueryAsync(
        GridQueryItem query,
        ScrapeSpeedProfile speedProfile,
        AppSettingsModel settings,
        Func<RawMapPlaceItem, CancellationToken, Task> onPlaceDiscovered,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var executablePath = _browserManager.GetStatus().ExecutablePath;
        if (string.IsNullOrWhiteSpace(executablePath))
            throw new InvalidOperationException("Chromium motoru kurulu değil. Ayarlar sekmesinden kurup tekrar deneyin.");

        // Each query gets its own Playwright instance and browser, both disposed when the method
        // returns or throws, so nothing carries over between queries.
        using var playwright = await Playwright.CreateAsync();
        await using var browser = await playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions
        {
            ExecutablePath = executablePath,
            Headless = !settings.ShowBrowserWindow,
            Proxy = BuildProxy(settings.Proxy)
        });
        // İptal tarayıcıyı kapatır; bekleyen Playwright adımı hemen hata ile döner.
        await using var closeOnCancel = ct.Register(() => _ = browser.CloseAsync());

        // The catch turns Playwright errors into OperationCanceledException only after
        // cancellation; the same errors without cancellation, such as a 30-second timeout, reach
        // the caller unchanged.
        try
        {
            var context = await browser.NewContextAsync(new BrowserNewContextOptions { Locale = "tr-TR" });
            var page = await context.NewPageAsync();
            page.SetDefaultTimeout(30_000);

            var searchUrl = $"{_options.MapsBaseUrl.TrimEnd('/')}/maps/search/{Uri.EscapeDataString(query.QueryText)}";
            await page.GotoAsync(searchUrl);
            // Checked before the selector wait, so a redirect to the unusual-traffic page raises
            // its own exception instead of waiting there.
            ThrowIfRateLimited(page);
            await page.WaitForSelectorAsync($"{FeedSelector}, h1, div[role='main']");

            List<string> placeUrls;
            if (await page.Locator(FeedSelector).CountAsync() > 0)
                placeUrls = await CollectPlaceUrlsAsync(page, speedProfile, ct);
            else if (page.Url.Contains("/maps/place/", StringComparison.Ordinal))
                placeUrls = [page.Url];
            else
                return 0;

            var handedOn = 0;
            foreach (var placeUrl in placeUrls)
            {
                ct.ThrowIfCancellationRequested();
                // The single-result page is already open, so it is read without a delay or a
                // second navigation; every other place gets a delay before its navigation.
                if (placeUrl != page.Url)
                {
                    await HumanDelayPolicy.DelayBetweenStepsAsync(speedProfile, ct);
                    await page.GotoAsync(placeUrl);
                    ThrowIfRateLimited(page);
                }

                var place = await ReadPlaceAsync(page);
                if (place is null) continue;

                // The callback is awaited before the next place, so a slow save slows the scrape
                // and an exception from it ends the query.
                await onPlaceDiscovered(place, ct);
                handedOn++;
            }

            return handedOn;
        }
        catch (PlaywrightException) when (ct.IsCancellationRequested)
        {
            throw new OperationCanceledException(ct);
        }
    }

    private static Proxy? BuildProxy(ProxyConfig proxy)
    {
        if (!proxy.Enabled || string.IsNullOrWhiteSpace(proxy.Host)) return null;

        var scheme = proxy.Protocol == ProxyProtocol.Socks5 ? "socks5" : "http";
        return new Proxy
        {
            Server = $"{scheme}://{proxy.Host.Trim()}:{proxy.Port}",
            Username = string.IsNullOrWhiteSpace(proxy.Username) ? null : proxy.Username,
            Password = string.IsNullOrWhiteSpace(proxy.Username) ? null : proxy.Password
        };
    }

    private static void ThrowIfRateLimited(IPage page)
    {
        if (page.Url.Contains("/sorry/", StringComparison.OrdinalIgnoreCase))
            throw new MapsRateLimitDetectedException(
                "Harita sitesi olağan dışı trafik algıladı ve doğrulama istiyor. Tarama duraklatıldı; bir süre bekleyip devam edin.");
    }

    /// <summary>Sonuç listesini sonuna kadar kaydırır ve işletme bağlantılarını (yer kimliğine göre tekil) döndürür.</summary>
    private static async Task<List<string>> CollectPlaceUrlsAsync(IPage page, ScrapeSpeedProfile speedProfile, CancellationToken ct)
    {
        var feed = page.Locator(FeedSelector).First;
        var links = page.Locator(PlaceLinkSelector);
        // Starting at -1 keeps the first pass from counting as stagnant: with counts 20, 20, 20,
        // 20 the counter goes 0, 1, 2, 3 and the loop stops at the fourth check, after three
        // scrolls that added nothing.
        var lastCount = -1;
        var stagnant = 0;

        while (await page.GetByText(EndOfListText).CountAsync() == 0)
        {
            ct.ThrowIfCancellationRequested();
            var count = await links.CountAsync();
            stagnant = count == lastCount ? stagnant + 1 : 0;
            if (stagnant >= MaxStagnantScrolls) break;
            lastCount = count;

            await feed.EvaluateAsync("el => el.scrollTo(0, el.scrollHeight)");
            await HumanDelayPolicy.DelayBetweenStepsAsync(speedProfile, ct);
        }

        // Reads the href property, which the browser resolves to an absolute URL, rather than the
        // attribute as written.
        var hrefs = await links.EvaluateAllAsync<string[]>("els => els.map(a => a.href)");
        // Links with the same place id, or the same whole URL when no id can be read, count once;
        // the first is kept and list order stays.
        return hrefs.DistinctBy(h => BusinessDedupKeyBuilder.ExtractPlaceIdFromMapsUrl(h) ?? h).ToList();
    }

    private static async Task<RawMapPlaceItem?> ReadPlaceAsync(IPage page)
    {
        // A place page without a heading makes this wait time out and throw; null comes back only
        // when the heading exists but has no text.
        await page.Locator("h1").First.WaitForAsync();
        var name = await TextAsync(page.Locator("h1").First);
        if (name is null) return null;

        var phoneButton = page.Locator("[data-item-id^='phone:tel:']").First;
        // The button's visible text, or else the part of data-item-id after the phone:tel: prefix;
        // both are null when there is no such button.
        var phone = await TextAsync(phoneButton)
            ?? (await AttributeAsync(phoneButton, "data-item-id"))?["phone:tel:".Length..];

        var ratingText = await TextAsync(page.Locator("div.F7nice span[aria-hidden='true']").First);
        // Parsed with the Turkish culture, where the comma is the decimal separator: 4,5 gives
        // 4.5, and missing text gives null.
        decimal? rating = decimal.TryParse(ratingText, NumberStyles.Number, TurkeyTimeHelper.TrCulture, out var r) ? r : null;

        var reviewsText = await AttributeAsync(page.Locator("div.F7nice span[aria-label]").First, "aria-label");
        // All digits of the label are joined, so 1.234 yorum gives 1234; a label with no digits,
        // or a number too large for int, gives null.
        var reviewDigits = new string((reviewsText ?? string.Empty).Where(char.IsDigit).ToArray());
        int? reviewCount = int.TryParse(reviewDigits, out var rc) ? rc : null;

        // Durum, ExtractedBusiness.BusinessStatus'ta belgelenen kodlarla saklanır.
        var closedText = await TextAsync(page.GetByText(ClosedStatusRegex()).First);
        // No closure text means OPERATIONAL; text beginning with Geçici means CLOSED_TEMPORARILY,
        // and any other match means CLOSED_PERMANENTLY.
        var status = closedText is null ? "OPERATIONAL"
            : closedText.StartsWith("Geçici", StringComparison.Ordinal) ? "CLOSED_TEMPORARILY" : "CLOSED_PERMANENTLY";

        var mapsUrl = page.Url;
        var coordinates = CoordinatesRegex().Match(mapsUrl);
        // The URL writes coordinates with a dot, hence the invariant culture; both values are set
        // or both are null.
        double? latitude = coordinates.Success ? double.Parse(coordinates.Groups[1].Value, CultureInfo.InvariantCulture) : null;
        double? longitude = coordinates.Success ? double.Parse(coordinates.Groups[2].Value, CultureInfo.InvariantCulture) : null;

        // A missing category or address becomes an empty string, while place id, phone, website,
        // rating and review count stay null.
        return new RawMapPlaceItem(
            BusinessDedupKeyBuilder.ExtractPlaceIdFromMapsUrl(mapsUrl),
            name,
            await TextAsync(page.Locator("button[jsaction*='category']").First) ?? string.Empty,
            await TextAsync(page.Locator("[data-item-id='address']").First) ?? string.Empty,
            phone,
            await AttributeAsync(page.Locator("a[data-item-id='authority']").First, "href"),
            rating,
            reviewCount,
            status,
            mapsUrl,
            latitude,
            longitude);
    }

    private static async Task<string?> TextAsync(ILocator locator)
    {
        // Counting first returns null at once for a missing element instead of waiting out the
        // 30-second default timeout; whitespace-only text is null as well.
        if (await locator.CountAsync() == 0) return null;
        var text = (await locator.InnerTextAsync()).Trim();
        return text.Length == 0 ? null : text;
    }

    private static async Task<string?> AttributeAsync(ILocator locator, string name)
    {
        if (await locator.CountAsync() == 0) return null;
        var value = (await locator.GetAttributeAsync(name))?.Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }
}
