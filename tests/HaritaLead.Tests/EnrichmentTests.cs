using System.Reflection;
using HaritaLead.Core.Enums;
using HaritaLead.Core.Interfaces;
using HaritaLead.Core.Models;
using HaritaLead.Infrastructure.Scraping;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace HaritaLead.Tests;

public class EnrichmentTests
{
    private const string Gulus = "http://203.0.113.10/", Hukuk = "http://203.0.113.14/", Bos = "http://203.0.113.13/";
    private const string Json = "http://203.0.113.51/", Error500 = "http://203.0.113.52/";

    [Theory]
    // E-mail on the home page, Instagram only on /iletisim.
    [InlineData(Gulus, true, "info@modadis.com.tr", "https://www.instagram.com/modadis", null)]
    // A 302 to that site is followed once the guard accepts the target.
    [InlineData("http://203.0.113.50/", true, "info@modadis.com.tr", "https://www.instagram.com/modadis", null)]
    // The hosts are IP addresses, so no e-mail is on the site's own domain: mailto links come first, info@ among them.
    [InlineData("http://203.0.113.11/", true, "info@bahariyedent.com.tr", "https://www.instagram.com/bahariyedent", null)]
    [InlineData("http://203.0.113.12/", true, "randevu@fenerbahcedis.com", "https://www.instagram.com/fenerbahcedis", null)]
    [InlineData("http://203.0.113.53/", false, null, null, "Özel veya yerel IP aralığına istek engellendi.")]
    [InlineData(Json, false, null, null, "Desteklenmeyen içerik türü: application/json")]
    [InlineData(Error500, false, null, null, "HTTP 500")]
    public async Task EnrichWebsiteAsync_reads_home_and_contact_pages_through_the_guard(
        string url, bool succeeded, string? email, string? instagram, string? error)
    {
        await using var services = await CreateServicesAsync();

        var result = await services.Get<IWebsiteEnricher>().EnrichWebsiteAsync(url);

        Assert.Equal((succeeded, email, instagram, error), (result.Succeeded, result.Email, result.InstagramUrl, result.ErrorMessage));
    }

    [Fact]
    public async Task EnrichJobBusinessesAsync_saves_results_and_failures_rescores_and_counts()
    {
        await using var services = await CreateServicesAsync();
        var repository = services.Get<IJobRepository>();
        var (jobId, before) = await CreateJobAsync(repository, Gulus, Hukuk, Bos, Json, Error500, null);
        var progress = new Reports();

        var count = await services.Get<IWebsiteEnricher>().EnrichJobBusinessesAsync(jobId, 2, progress);

        Assert.Equal(5, count);
        Assert.Equal(["Web sitesi zenginleştirme: 5 / 5"], progress);
        var saved = await BusinessesAsync(repository, jobId);
        Assert.Equal(
            [
                (Gulus, true, "info@modadis.com.tr", "https://www.instagram.com/modadis", null, before + 10),
                (Hukuk, true, "iletisim@goztepesmile.com.tr", null, null, before + 10),
                (Bos, true, null, null, null, before),
                (Json, true, null, null, "Desteklenmeyen içerik türü: application/json", before),
                (Error500, true, null, null, "HTTP 500", before),
                (null, false, null, null, null, before + 40)
            ],
            saved.Select(b => (b.Website, b.IsEnriched, b.Email, b.InstagramUrl, b.EnrichmentError, b.LeadScore)));
        Assert.Equal("https://www.linkedin.com/company/goztepe-smile-dental", saved[1].LinkedInUrl);
        Assert.Equal(2, (await repository.GetJobAsync(jobId))!.EnrichedCount);
    }

    [Fact]
    public async Task Enrich_only_is_behind_the_licence_and_its_run_completes_the_job()
    {
        await using var services = await CreateServicesAsync();
        var repository = services.Get<IJobRepository>();
        var (jobId, _) = await CreateJobAsync(repository, "http://203.0.113.50/", "http://203.0.113.29/");
        var orchestrator = services.Get<IJobExecutionOrchestrator>();

        Assert.StartsWith("Lisans doğrulaması başarısız", (await orchestrator.RunEnrichmentOnlyAsync(jobId)).Error);
        var run = orchestrator.GetType().GetMethod("ExecuteEnrichmentWorkflowAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        await (Task)run.Invoke(orchestrator, [jobId, CancellationToken.None])!;

        var job = await repository.GetJobAsync(jobId);
        Assert.Equal((ScrapeJobStatus.Completed, null, 2), (job!.Status, job.LastError, job.EnrichedCount));
        Assert.Equal(["info@modadis.com.tr", "randevu@batiatasehirdental.com"], (await BusinessesAsync(repository, jobId)).Select(b => b.Email));

        // A cancelled (not paused) run is stored as cancelled, and the screen is told.
        var events = new List<ScrapeProgressEvent>();
        orchestrator.ProgressChanged += (_, e) => events.Add(e);
        await (Task)run.Invoke(orchestrator, [jobId, new CancellationToken(true)])!;
        Assert.Equal(ScrapeJobStatus.Cancelled, (await repository.GetJobAsync(jobId))!.Status);
        Assert.Equal(ScrapeJobStatus.Cancelled, events[^1].Status);
    }

    [Fact]
    public async Task A_failing_contact_page_keeps_the_home_page_finds_and_a_site_that_times_out_fails_alone()
    {
        await using var services = await CreateServicesAsync(s => s
            .AddHttpClient(WebsiteContactEnricher.HttpClientName, c => c.Timeout = TimeSpan.FromSeconds(1))
            .AddHttpMessageHandler(() => new BrokenPages()));
        var repository = services.Get<IJobRepository>();
        var (jobId, _) = await CreateJobAsync(repository, Gulus, Bos);

        var count = await services.Get<IWebsiteEnricher>().EnrichJobBusinessesAsync(jobId, 2);

        Assert.Equal(1, count);
        var saved = await BusinessesAsync(repository, jobId);
        Assert.Equal((true, "info@modadis.com.tr", null), (saved[0].IsEnriched, saved[0].Email, saved[0].EnrichmentError));
        Assert.Equal((true, null), (saved[1].IsEnriched, saved[1].Email));
        Assert.Contains("Timeout", saved[1].EnrichmentError);
    }

    private static async Task<TestServices> CreateServicesAsync(Action<IServiceCollection>? more = null)
    {
        var stub = await StubServer.GetBaseUrlAsync();
        return await TestServices.CreateAsync(overrides: services =>
        {
            TestWebsites.RouteBusinessSitesToStub(services, stub);
            more?.Invoke(services);
        });
    }

    /// <summary>A job with one business per website (null: none), all alike otherwise; returns their first lead score.</summary>
    private static async Task<(Guid JobId, int Score)> CreateJobAsync(IJobRepository repository, params string?[] websites)
    {
        var job = await JobSeed.JobAsync(repository, "Diş Kliniği");
        var businesses = new List<ExtractedBusiness>();
        for (var i = 0; i < websites.Length; i++)
            businesses.Add(await JobSeed.AddAsync(repository, job, $"Firma {i}", $"0216 330 00 0{i}", websites[i], 4.6m, 80, $"https://maps.test/place/{i}"));
        return (job.Id, businesses[0].LeadScore);
    }

    private static async Task<List<ExtractedBusiness>> BusinessesAsync(IJobRepository repository, Guid jobId) =>
        (await repository.QueryBusinessesAsync(new LeadFilterCriteria(jobId))).Items.OrderBy(b => b.Name).ToList();

    /// <summary>The /iletisim pages lose their connection; the home page of 203.0.113.13 never answers.</summary>
    private sealed class BrokenPages : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            if (request.RequestUri!.AbsolutePath == "/iletisim") throw new HttpRequestException("Bağlantı koptu.");
            if (request.RequestUri.Host == "203.0.113.13") await Task.Delay(Timeout.Infinite, ct);
            return await base.SendAsync(request, ct);
        }
    }

    private sealed class Reports : List<string>, IProgress<string>
    {
        public void Report(string value) { lock (this) Add(value); }
    }
}
