/*
 * Drives the Playwright-based map scraper and the job orchestrator end to end against an HTTP host
 * that StubServer starts in the test process. StartAsync points map searches at a given host,
 * sends website-enrichment connections to the shared host and installs Chromium. Jobs are created
 * as the scanner creates them. They are then run by invoking the orchestrator's private
 * BeginRunInBackground by reflection, while RunAsync gathers ProgressChanged events and polls
 * IsBusy until the run ends. The tests check places read, stored businesses, job status and
 * counts, pausing, cancelling, resuming and refusal of a second run.
 */
using System.Reflection;
using HaritaLead.Core.Domain;
using HaritaLead.Core.Enums;
using HaritaLead.Core.Interfaces;
using HaritaLead.Core.Models;
using HaritaLead.Infrastructure.Scraping;
using Xunit;

namespace HaritaLead.Tests;

/// <summary>
/// The map scraper engine and the scan workflow (jobs 7 and 8) on the map-site stand-in (stubs/MapSiteStub.cs).
/// </summary>
public class ScanTests
{
    [Fact]
    public async Task Engine_reads_every_field_of_each_place_and_returns_zero_without_a_match()
    {
        var baseUrl = await StubServer.GetBaseUrlAsync();
        await using var services = await StartAsync(baseUrl);
        var engine = services.Get<IMapsScraperEngine>();
        var settings = await services.Get<ISettingsStore>().LoadAsync();
        var places = new List<RawMapPlaceItem>();
        // Callback for each reported place; the list it fills is cleared before the second set of
        // queries.
        Task Collect(RawMapPlaceItem place, CancellationToken _) { places.Add(place); return Task.CompletedTask; }
        // Only the query text varies; the other name fields are dashes. The returned count is
        // compared with the places collected.
        Task<int> ScrapeAsync(string text) => engine.ScrapeQueryAsync(
            new GridQueryItem(1, "-", "İstanbul", "-", text), ScrapeSpeedProfile.Fast, settings, Collect);

        // Nine places, listed in three parts as the feed is scrolled.
        Assert.Equal(9, await ScrapeAsync("Kadıköy İstanbul Diş Kliniği"));
        // Nine distinct IDs for nine reported places, so scrolling reported no place twice.
        Assert.Equal(9, places.Select(p => p.PlaceId).Distinct().Count());
        var closed = Assert.Single(places, p => p.Name == "Acıbadem Diş Merkezi");
        Assert.Equal(("Diş Kliniği", "Acıbadem, Acıbadem Cd. No:96, 34718 Kadıköy/İstanbul", "0216 326 10 20", null),
            (closed.Category, closed.Address, closed.PhoneRaw, closed.Website));
        Assert.Equal((3.9m, 22, "CLOSED_TEMPORARILY"), (closed.Rating, closed.ReviewCount, closed.BusinessStatus));
        Assert.Equal((41.0013, 29.0486), (closed.Latitude, closed.Longitude));
        Assert.StartsWith(baseUrl + "/maps/place/", closed.MapsUrl);
        // The ID read from the page must equal the one parsed from its MapsUrl.
        Assert.Equal(BusinessDedupKeyBuilder.ExtractPlaceIdFromMapsUrl(closed.MapsUrl), closed.PlaceId);
        Assert.Matches("^0x[0-9a-f]+:0x[0-9a-f]+$", closed.PlaceId);
        var withSite = Assert.Single(places, p => p.Name == "Bahariye Dent");
        Assert.Equal(("http://203.0.113.11/", "444 1 234", 4.5m, 87, "OPERATIONAL"),
            (withSite.Website, withSite.PhoneRaw, withSite.Rating, withSite.ReviewCount, withSite.BusinessStatus));

        // A single match lands on its place page; a query with no match gives 0.
        places.Clear();
        // Uppercase Turkish letters in the query still find the match.
        Assert.Equal(1, await ScrapeAsync("BEŞİKTAŞ İSTANBUL veteriner"));
        Assert.Equal(("Beşiktaş Pati Veteriner Kliniği", "0212 236 45 67"), (places[0].Name, places[0].PhoneRaw));
        // No match ends normally with 0 rather than throwing.
        Assert.Equal(0, await ScrapeAsync("Kadıköy İstanbul Tesisatçı"));
    }

    [Fact]
    public async Task Scan_completes_storing_each_business_once_with_normalised_phones_scores_and_website_contacts()
    {
        await using var services = await StartAsync(await StubServer.GetBaseUrlAsync());
        var jobId = await CreateJobAsync(services, "Diş Kliniği, Ortodonti Kliniği");

        var events = await RunAsync(services, jobId);

        var job = await services.Get<IJobRepository>().GetJobAsync(jobId);
        // The two sub-queries overlap, yet the total found is 10 distinct businesses.
        Assert.Equal((ScrapeJobStatus.Completed, 2, 10), (job!.Status, job.CompletedQueries, job.TotalFound));
        var stored = (await services.Get<IJobRepository>().QueryBusinessesAsync(new LeadFilterCriteria(jobId))).Items;
        Assert.Equal(10, stored.Count);
        Assert.Single(stored, b => b.Name == "Kalamış Ortodonti ve Diş Kliniği"); // found by both sub-queries
        var mobile = Assert.Single(stored, b => b.Name == "Göztepe Smile Dental");
        // Worked example: "0533 765 43 21" is typed Mobile, and its WhatsApp number drops the
        // leading 0 and the spaces and adds 90, giving "905337654321".
        Assert.Equal(("0533 765 43 21", PhoneType.Mobile, "905337654321"), (mobile.PhoneNormalized, mobile.PhoneType, mobile.WhatsAppNumber));
        var special = Assert.Single(stored, b => b.Name == "Bahariye Dent");
        // A 444 number keeps its spaced form and is typed Special.
        Assert.Equal(("444 1 234", PhoneType.Special), (special.PhoneNormalized, special.PhoneType));
        var hot = Assert.Single(stored, b => b.Name == "Dr. Ayşe Yılmaz Diş Kliniği");
        Assert.Equal((90, LeadTier.Hot), (hot.LeadScore, hot.LeadTier));
        Assert.All(stored, b => Assert.True(b.LeadScore > 0));
        // The business whose site TestWebsites routes to the local host comes back enriched with
        // the email found there.
        var enriched = Assert.Single(stored, b => b.Website == "http://203.0.113.10/");
        Assert.Equal((true, "info@modadis.com.tr"), (enriched.IsEnriched, enriched.Email));
        Assert.Contains(events, e => e.Status == ScrapeJobStatus.Enriching);
        // Progress events name the sub-query being run, here the second one.
        Assert.Contains(events, e => e.Status == ScrapeJobStatus.Running && e.ActiveQueryText == "Kadıköy İstanbul Ortodonti Kliniği");
        // The last event carries the same final status and counts as the stored job.
        Assert.Equal((ScrapeJobStatus.Completed, 2, 10), (events[^1].Status, events[^1].CompletedQueries, events[^1].TotalFound));
    }

    [Fact]
    public async Task Rate_limited_scan_pauses_with_its_query_pending_and_asks_the_user_to_step_in()
    {
        // A separate host allowing one search per minute, so the second sub-query's search is
        // refused.
        await using var limited = await StubServer.StartNewAsync("--MapSite:SearchesPerMinute=1");
        await using var services = await StartAsync(StubServer.BaseUrl(limited));
        var jobId = await CreateJobAsync(services, "Kuaför, Veteriner");

        var events = await RunAsync(services, jobId);

        var repository = services.Get<IJobRepository>();
        var job = await repository.GetJobAsync(jobId);
        // The refusal pauses the job rather than failing it. One query is completed with 3 places,
        // and the refused query stays pending for resume.
        Assert.Equal((ScrapeJobStatus.Paused, 1, 3), (job!.Status, job.CompletedQueries, job.TotalFound));
        var pending = Assert.Single(await repository.GetPendingSubQueriesForResumeAsync(jobId));
        Assert.Equal("Kadıköy İstanbul Veteriner", pending.QueryText);
        Assert.Equal((ScrapeJobStatus.Paused, true), (events[^1].Status, events[^1].RequiresUserIntervention));
    }

    [Theory]
    [InlineData(true, ScrapeJobStatus.Paused)]
    [InlineData(false, ScrapeJobStatus.Cancelled)]
    public async Task Pausing_or_cancelling_stops_a_running_scan_and_a_new_run_continues_only_pending_queries(
        bool pause, ScrapeJobStatus expected)
    {
        await using var services = await StartAsync(await StubServer.GetBaseUrlAsync());
        var repository = services.Get<IJobRepository>();
        var jobId = await CreateJobAsync(services, "Kuaför, Diş Kliniği");
        // Flag that makes the stop request fire once. The handler can run off the test thread, so
        // Interlocked is used.
        var stopped = 0;

        // Stopped while the second sub-query's places are being stored.
        await RunAsync(services, jobId, (e, orchestrator) =>
        {
            // Exchange sets the flag and returns its old value, so only the first event that
            // matches both conditions stops the run.
            if (e.CompletedQueries != 1 || e.StatusMessage?.StartsWith("Canlı kayıt") != true || Interlocked.Exchange(ref stopped, 1) == 1) return;
            if (pause) orchestrator.PauseActiveJob(); else orchestrator.CancelActiveJob();
        });
        var job = await repository.GetJobAsync(jobId);
        // Pause and cancel alike leave exactly one completed query.
        Assert.Equal((expected, 1), (job!.Status, job.CompletedQueries));
        // How many places of the second query are stored before the stop depends on timing, so
        // only a range is checked.
        Assert.InRange(job.TotalFound, 4, 11);

        // Running the same job again continues it, whether it was paused or cancelled.
        var events = await RunAsync(services, jobId);

        job = await repository.GetJobAsync(jobId);
        Assert.Equal((ScrapeJobStatus.Completed, 2, 12), (job!.Status, job.CompletedQueries, job.TotalFound));
        // Only the still-pending query shows in the scanning status messages, so the completed
        // first query is not run again.
        Assert.Equal(["Kadıköy İstanbul Diş Kliniği"],
            events.Where(e => e.StatusMessage?.StartsWith("Taranıyor") == true).Select(e => e.ActiveQueryText).Distinct());
    }

    [Fact]
    public async Task A_second_run_is_refused_while_one_runs_and_cancelling_stops_the_running_one()
    {
        await using var services = await StartAsync(await StubServer.GetBaseUrlAsync());
        var repository = services.Get<IJobRepository>();
        var (first, second) = (await CreateJobAsync(services, "Kuaför"), await CreateJobAsync(services, "Veteriner"));
        var orchestrator = services.Get<IJobExecutionOrchestrator>();

        // Invoke returns the boxed boolean. The first start is accepted, and a second start while
        // busy is refused.
        Assert.Equal(true, BeginRun.Invoke(orchestrator, [first]));
        Assert.Equal(false, BeginRun.Invoke(orchestrator, [second]));
        orchestrator.CancelActiveJob();
        // Waits up to 300 × 100 ms = 30 s for the cancelled run to finish.
        for (var i = 0; i < 300 && orchestrator.IsBusy; i++) await Task.Delay(100);

        Assert.Equal(ScrapeJobStatus.Cancelled, (await repository.GetJobAsync(first))!.Status);
        // The refused job stays Pending, untouched.
        Assert.Equal(ScrapeJobStatus.Pending, (await repository.GetJobAsync(second))!.Status);
    }

    /// <summary>The orchestrator's own background run, which starting and resuming call once the licence check passes.</summary>
    private static readonly MethodInfo BeginRun =
        typeof(JobExecutionOrchestrator).GetMethod("BeginRunInBackground", BindingFlags.NonPublic | BindingFlags.Instance)!;

    /// <summary>
    /// Map searches go to the given URL, but website enrichment always uses the shared host. A
    /// separate rate-limited instance therefore affects only map searches.
    /// </summary>
    private static async Task<TestServices> StartAsync(string mapsBaseUrl)
    {
        var websites = await StubServer.GetBaseUrlAsync();
        var services = await TestServices.CreateAsync(o => o.MapsBaseUrl = mapsBaseUrl,
            s => TestWebsites.RouteBusinessSitesToStub(s, websites));
        // Fails the test at once if Chromium cannot be installed, before any scan starts.
        await TestBrowser.EnsureSharedInstallAsync(services.Get<IPlaywrightBrowserManager>());
        return services;
    }

    /// <summary>A job of the given keywords in İstanbul/Kadıköy with website enrichment, as the scanner creates it before running it.</summary>
    private static async Task<Guid> CreateJobAsync(TestServices services, string keywords)
    {
        // No subregions, so each keyword yields one query for Kadıköy.
        var request = new SearchRequest(keywords, [new LocationSelection("İstanbul", ["Kadıköy"])], string.Empty,
            ScrapeSpeedProfile.Fast, HighlightNoWebsite: true, EnrichWebsites: true);
        var queries = GridQueryGenerator.Generate(request, services.Get<TurkeyLocationCatalog>());
        return (await services.Get<IJobRepository>().CreateJobAsync(request, queries)).Id;
    }

    /// <summary>
    /// Runs the job through the orchestrator's own background run (what starting and resuming call once the
    /// licence check passes; the licence stand-in always refuses) and waits for it to end.
    /// </summary>
    private static async Task<List<ScrapeProgressEvent>> RunAsync(
        TestServices services, Guid jobId, Action<ScrapeProgressEvent, IJobExecutionOrchestrator>? onEvent = null)
    {
        var orchestrator = services.Get<IJobExecutionOrchestrator>();
        var events = new List<ScrapeProgressEvent>();
        // Events come from the background run, so the list is locked on each add and on the final
        // copy.
        void Handler(object? _, ScrapeProgressEvent e) { lock (events) events.Add(e); onEvent?.Invoke(e, orchestrator); }
        orchestrator.ProgressChanged += Handler;
        try
        {
            // Starts the run without waiting for it to finish.
            BeginRun.Invoke(orchestrator, [jobId]);
            var deadline = DateTime.UtcNow.AddMinutes(3);
            while (orchestrator.IsBusy && DateTime.UtcNow < deadline) await Task.Delay(100);
            // A run still busy at the deadline fails the test instead of hanging it.
            Assert.False(orchestrator.IsBusy, "Tarama zamanında bitmedi.");
        }
        finally
        {
            // In finally, so the callback is detached even when the wait fails.
            orchestrator.ProgressChanged -= Handler;
        }

        // Returns a copy made under the lock.
        lock (events) return [.. events];
    }
}
