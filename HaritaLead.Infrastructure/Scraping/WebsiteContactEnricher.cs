/*
 * Looks up a contact e-mail and Instagram link for each business website of a job.
 * EnrichJobBusinessesAsync loads the businesses that still need this, runs EnrichWebsiteAsync for
 * each under a shared semaphore, saves every result through the job repository and then refreshes
 * the job statistics. EnrichWebsiteAsync fetches the home page and, unless both values were found,
 * the /iletisim and /contact pages, merging the results. Every fetch goes through
 * FetchAndExtractAsync, which checks each URL, redirect targets included, with OutboundUrlGuard
 * and reads at most MaxHtmlBytes of the body before regex extraction.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using HaritaLead.Core.Domain;
using HaritaLead.Core.Interfaces;
using HaritaLead.Core.Models;

namespace HaritaLead.Infrastructure.Scraping;

/// <summary>
/// Firmanın web sitesini ziyaret ederek genel iletişim adresi ve Instagram linkini bulur.
/// Bulunamazsa <c>/iletisim</c> ve <c>/contact</c> alt sayfalarını dener.
///
/// Güvenlik önlemleri:
/// - SSRF: İstek öncesi <c>OutboundUrlGuard.ValidateAsync</c> ile özel/loopback/link-local IP'ler reddedilir.
/// - Yönlendirmeler (301-308) tek tek guard'dan geçirilir.
/// - Eşzamanlılık koruması: <see cref="SemaphoreSlim"/> istek sayısını sınırlar (rate-limit / hafıza).
/// - HTML ~1.5MB ile sınırlı akış ile gövde okunur.
/// </summary>
public sealed class WebsiteContactEnricher : IWebsiteEnricher
{
    /// <summary>
    /// Name under which the client is requested from IHttpClientFactory; the client's registration
    /// must use the same name.
    /// </summary>
    public const string HttpClientName = "WebsiteEnrichmentClient";
    private const int MaxHtmlBytes = 1_500_000;
    /// <summary>
    /// FetchAndExtractAsync sends at most MaxRedirects + 1 requests, so a fourth redirect in a row
    /// ends with the too-many-redirects result.
    /// </summary>
    private const int MaxRedirects = 3;

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IJobRepository _jobRepository;

    public WebsiteContactEnricher(
        IHttpClientFactory httpClientFactory,
        IJobRepository jobRepository)
    {
        _httpClientFactory = httpClientFactory;
        _jobRepository = jobRepository;
    }

    /// <summary>
    /// Tek bir firma web sitesini zenginleştirir.
    /// Anasayfada hem e-posta hem Instagram bulunursa alt sayfalara gidilmez.
    /// </summary>
    public async Task<WebsiteEnrichmentResult> EnrichWebsiteAsync(string websiteUrl, CancellationToken ct = default)
    {
        if (!OutboundUrlGuard.TryNormalizeHttpUri(websiteUrl, out var uri) || uri is null)
            return new WebsiteEnrichmentResult(false, null, null, null, null, null, "Geçersiz web sitesi URL'si.");

        var homeResult = await FetchAndExtractAsync(uri, ct);
        // A failed home page ends the call at once, so sub-pages are only tried when the site
        // itself answered.
        if (!homeResult.Succeeded) return homeResult;
        WebsiteEnrichmentResult combined = homeResult;

        // Anasayfa her iki hedefi de karşılarsa alt sayfalara gidilmez.
        if (combined.Email is not null && combined.InstagramUrl is not null)
            return combined;

        // Anasayfada bulunamadıysa (email veya Instagram) sırayla /iletisim ve /contact dene.
        var fallbackPaths = new[] { "/iletisim", "/contact" };
        foreach (var path in fallbackPaths)
        {
            if (ct.IsCancellationRequested) break;
            if (!Uri.TryCreate(uri, path, out var candidateUri))
                continue;

            WebsiteEnrichmentResult subPageResult;
            try
            {
                subPageResult = await FetchAndExtractAsync(candidateUri, ct);
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                continue;
            }
            // Failed or unreachable sub-pages are skipped, and whatever the home page already found is kept.
            if (!subPageResult.Succeeded) continue;

            combined = ContactRegexExtractor.Merge(combined, subPageResult);
            if (combined.Email is not null && combined.InstagramUrl is not null)
                break;
        }

        return combined;
    }

    /// <summary>
    /// Bir işin zenginleştirme bekleyen firmalarını sınırlı eşzamanlılıkla zenginleştirir,
    /// her sonucu ayrı ayrı kaydeder ve sonunda iş istatistiklerini yeniler.
    /// </summary>
    /// <param name="jobId">Zenginleştirilmek istenen iş.</param>
    /// <param name="maxConcurrency">Aynı anda en fazla istek sayısı (1-8 arası).</param>
    /// <param name="statusProgress">Opsiyonel durum mesajı — örn. "6 / 21".</param>
    public async Task<int> EnrichJobBusinessesAsync(Guid jobId, int maxConcurrency, IProgress<string>? statusProgress = null, CancellationToken ct = default)
    {
        var targets = await _jobRepository.GetBusinessesNeedingEnrichmentAsync(jobId, ct);
        if (targets.Count == 0) return 0;

        // Out-of-range values are pulled into 1..8, so 0 becomes 1 and 20 becomes 8.
        var concurrency = Math.Clamp(maxConcurrency, 1, 8);
        using var semaphore = new SemaphoreSlim(concurrency, concurrency);
        var completed = 0;

        await Task.WhenAll(targets.Select(async biz =>
        {
            await semaphore.WaitAsync(ct);
            try
            {
                ct.ThrowIfCancellationRequested();
                var enrichment = await EnrichWebsiteAsync(biz.Website!, ct);
                await _jobRepository.ApplyEnrichmentAsync(biz.Id, enrichment, ct);
                // Interlocked is used because several tasks finish at once. The count covers only
                // businesses whose fetch and save returned without throwing, and it is the
                // method's return value.
                var n = Interlocked.Increment(ref completed);
                // With 21 targets, the message is sent at 5, 10, 15, 20 and 21.
                if (n % 5 == 0 || n == targets.Count)
                    statusProgress?.Report($"Web sitesi zenginleştirme: {n} / {targets.Count}");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation is rethrown so Task.WhenAll fails and the statistics refresh below
                // is skipped. A request timeout is not a cancellation: it is stored as this business's failure.
                throw;
            }
            catch (Exception ex)
            {
                // Bu firmanın enrichment'ı başarısız olsa da diğerleri etkilenmesin.
                await _jobRepository.ApplyEnrichmentAsync(
                    biz.Id,
                    new WebsiteEnrichmentResult(false, null, null, null, null, null, ex.Message),
                    ct);
            }
            finally
            {
                // Release sits in finally so a slot is returned after success or failure. Because
                // WaitAsync is outside the try, a cancelled wait neither takes a slot nor releases
                // one.
                semaphore.Release();
            }
        }));

        await _jobRepository.RefreshAndGetJobStatsAsync(jobId, ct);
        return completed;
    }

    /// <summary>URL'yi getirir ve regex extraction uygular. Yönlendirmeler (3 kez) ve guard onaylatılır.</summary>
    private async Task<WebsiteEnrichmentResult> FetchAndExtractAsync(Uri initialUri, CancellationToken ct)
    {
        var client = _httpClientFactory.CreateClient(HttpClientName);

        var currentUri = initialUri;
        for (var hop = 0; hop <= MaxRedirects; hop++)
        {
            // The check runs on every pass, so a redirect to a blocked address is refused before
            // it is requested.
            var guarded = await OutboundUrlGuard.ValidateAsync(currentUri, ct);
            if (!guarded.IsSuccess)
                return new WebsiteEnrichmentResult(false, null, null, null, null, null, guarded.Error);

            using var request = new HttpRequestMessage(HttpMethod.Get, currentUri);
            request.Headers.UserAgent.ParseAdd(
                "Mozilla/5.0 (Windows NT 10.0; Win64; x64) PinRadar/1.0");
            request.Headers.Accept.ParseAdd("text/html,application/xhtml+xml");

            // ResponseHeadersRead returns once the headers arrive, so status and content type are
            // checked before any body is downloaded.
            using var response = await client.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                ct);

            // A redirect without a Location header falls through and is reported as its HTTP
            // status, such as "HTTP 302".
            if (IsRedirect(response.StatusCode) && response.Headers.Location is not null)
            {
                // Her yönlendirme bir sonraki turda tekrar guard'dan geçirilir.
                currentUri = response.Headers.Location.IsAbsoluteUri
                    ? response.Headers.Location
                    : new Uri(currentUri, response.Headers.Location);
                continue;
            }

            if (!response.IsSuccessStatusCode)
            {
                return new WebsiteEnrichmentResult(
                    false, null, null, null, null, null, $"HTTP {(int)response.StatusCode}");
            }

            var contentType = response.Content.Headers.ContentType?.MediaType;
            // A missing content type is accepted, and text/plain passes the "text" test, while
            // application/json or image/png is rejected.
            if (!string.IsNullOrWhiteSpace(contentType) &&
                !contentType.Contains("html", StringComparison.OrdinalIgnoreCase) &&
                !contentType.Contains("text", StringComparison.OrdinalIgnoreCase))
            {
                return new WebsiteEnrichmentResult(
                    false, null, null, null, null, null, $"Desteklenmeyen içerik türü: {contentType}");
            }

            var html = await ReadBoundedStringAsync(response.Content, ct);
            // currentUri is the URL reached after redirects, so the extractor receives the address
            // the page was actually served from.
            return ContactRegexExtractor.ExtractFromHtml(html, currentUri);
        }
        
        return new WebsiteEnrichmentResult(false, null, null, null, null, null, "Çok fazla yönlendirme (redirect).");
    }

    private static bool IsRedirect(HttpStatusCode code) =>
        code is HttpStatusCode.Moved or HttpStatusCode.Found or HttpStatusCode.SeeOther
            or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect;

    private static async Task<string> ReadBoundedStringAsync(HttpContent content, CancellationToken ct)
    {
        await using var stream = await content.ReadAsStreamAsync(ct);
        // The buffer is 81,920 bytes, since MaxHtmlBytes is larger.
        var buffer = new byte[Math.Min(MaxHtmlBytes, 81920)];
        using var ms = new MemoryStream();
        var totalRead = 0;
        while (totalRead < MaxHtmlBytes)
        {
            // The last read is trimmed so the total never exceeds the limit. For a 2 MB body,
            // after 18 full reads (1,474,560 bytes) only 25,440 more are requested, and the rest
            // of the body is never read.
            var toRead = Math.Min(buffer.Length, MaxHtmlBytes - totalRead);
            var read = await stream.ReadAsync(buffer.AsMemory(0, toRead), ct);
            if (read == 0) break;
            ms.Write(buffer, 0, read);
            totalRead += read;
        }
        // The bytes are decoded as UTF-8 whatever charset the response declares. A cut in the
        // middle of a multibyte character yields a replacement character at the end.
        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
    }
}
