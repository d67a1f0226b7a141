/*
 * Checks the settings store, the proxy validator, database backup and statistics, each test on its
 * own temporary database from TestServices. Settings are saved and reloaded through
 * ISettingsStore. Raw rows are then read back to see where the proxy password is kept, and
 * unusable rows must give defaults.
 */
using HaritaLead.Core.Enums;
using HaritaLead.Core.Interfaces;
using HaritaLead.Core.Models;
using HaritaLead.Core.Validators;
using HaritaLead.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace HaritaLead.Tests;

public class SettingsAndBackupTests
{
    [Fact]
    public async Task Settings_round_trip_with_the_proxy_password_only_in_its_protected_row_and_concurrency_clamped()
    {
        await using var services = await TestServices.CreateAsync();
        var store = services.Get<ISettingsStore>();
        var saved = new AppSettingsModel("http://127.0.0.1:5080", ScrapeSpeedProfile.Fast, 20, true, "/tmp/disa-aktarim",
            new ProxyConfig(true, ProxyProtocol.Socks5, "vekil.example", 1080, "kullanici", "gizli-şifre"));

        await store.SaveAsync(saved);

        // Saved concurrency 20 comes back as 8, so the store caps it. Everything else round-trips,
        // the password included.
        Assert.Equal(saved with { MaxEnrichmentConcurrency = 8 }, await store.LoadAsync());
        Assert.DoesNotContain("gizli", await store.GetRawSettingAsync("app.settings.v1"));
        await using var db = await services.Get<IDbContextFactory<LocalSqliteDbContext>>().CreateDbContextAsync();
        var row = await db.AppSettings.SingleAsync(s => s.Key == "app.proxy.password");
        // The password lives in its own row flagged protected, and the stored value is not the
        // plain text.
        Assert.True(row.IsProtected);
        Assert.DoesNotContain("gizli", row.Value);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{\"licenseServerUrl\": ")]
    [InlineData("null")]
    [InlineData("{}")]
    public async Task Settings_fall_back_to_defaults_on_a_missing_or_corrupt_row(string? row)
    {
        // The cases are an absent row, truncated JSON, the JSON literal null and an object with no
        // fields. All must load identical defaults.
        await using var services = await TestServices.CreateAsync(o => o.DefaultLicenseServerUrl = "http://127.0.0.1:5090");
        var store = services.Get<ISettingsStore>();
        if (row is not null) await store.SetRawSettingAsync("app.settings.v1", row, isProtected: false);

        var loaded = await store.LoadAsync();

        Assert.Equal(("http://127.0.0.1:5090", ScrapeSpeedProfile.Balanced, 4, false),
            (loaded.LicenseServerUrl, loaded.DefaultSpeedProfile, loaded.MaxEnrichmentConcurrency, loaded.ShowBrowserWindow));
        Assert.EndsWith("HaritaLead", loaded.DefaultExportFolder);
        Assert.Equal(new ProxyConfig(false, ProxyProtocol.Http, "", 8080, null, null), loaded.Proxy);
    }

    [Theory]
    [InlineData(false, "", 0, null)]
    [InlineData(true, "vekil.example", 8080, null)]
    [InlineData(true, " ", 8080, "Host")]
    [InlineData(true, "vekil.example", 0, "Port")]
    [InlineData(true, "vekil.example", 65536, "Port")]
    public void Proxy_settings_are_checked_only_when_the_proxy_is_enabled(bool enabled, string host, int port, string? failing)
    {
        // A disabled proxy passes even with an empty host and port 0. When enabled, ports outside
        // 1..65535 fail on Port and a blank host fails on Host.
        var result = new ProxyConfigValidator().Validate(new ProxyConfig(enabled, ProxyProtocol.Http, host, port, null, null));
        // SingleOrDefault also asserts at most one error per case.
        Assert.Equal(failing, result.Errors.SingleOrDefault()?.PropertyName);
    }

    [Fact]
    public async Task Backup_writes_a_copy_with_the_same_rows_and_statistics_count_them()
    {
        await using var services = await TestServices.CreateAsync();
        var repo = services.Get<IJobRepository>();
        var job = await JobSeed.JobAsync(repo);
        await JobSeed.AddAsync(repo, job, "Ekin Çiçek Evi", "0532 111 22 33");
        await JobSeed.AddAsync(repo, job, "Berber Ali", "0216 333 44 55");
        // The "yedek" subfolder does not exist yet, so backup must create it.
        var copyPath = Path.Combine(services.Folder, "yedek", "kopya.db");

        var stats = await repo.GetDatabaseStatsAsync();
        Assert.Equal((1, 2), (stats.TotalJobs, stats.TotalBusinesses));
        Assert.True(stats.SizeBytes > 0);
        Assert.Equal(copyPath, (await repo.BackupDatabaseAsync(copyPath)).Value);
        // A blank target gives a failed result with a message instead of throwing.
        Assert.Equal("Yedek hedef yolu boş olamaz.", (await repo.BackupDatabaseAsync(" ")).Error);

        // The copy opens as a database in its own right, with the same rows.
        await using var copy = await TestServices.CreateAsync(o => o.DatabasePath = copyPath);
        var copied = await copy.Get<IJobRepository>().QueryBusinessesAsync(new LeadFilterCriteria(job.Id, SortBy: "name_asc"));
        Assert.Equal(["Berber Ali", "Ekin Çiçek Evi"], copied.Items.Select(b => b.Name));
    }
}
