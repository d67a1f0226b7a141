/*
 * Maps the four stored entity types onto SQLite tables with snake-case names, column length caps,
 * required flags, keys and indexes. A scrape job owns its sub-queries and extracted businesses
 * through JobId foreign keys. Both of those relations cascade, so deleting a job also removes
 * every row that points to it. Settings live in a separate key/value table keyed by the setting
 * name. Provider and connection details are not set here; they arrive in the options passed to the
 * constructor.
 */
using HaritaLead.Core.Enums;
using HaritaLead.Core.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Extensions.DependencyInjection;

namespace HaritaLead.Infrastructure.Persistence;

public sealed class LocalSqliteDbContext(DbContextOptions<LocalSqliteDbContext> options) : DbContext(options)
{
    /// <summary>
    /// Each DbSet property calls Set&lt;T&gt;() on every access instead of holding a field, and
    /// returns the context's set for that entity type.
    /// </summary>
    public DbSet<ScrapeJob> ScrapeJobs => Set<ScrapeJob>();
    public DbSet<ScrapeSubQuery> ScrapeSubQueries => Set<ScrapeSubQuery>();
    public DbSet<ExtractedBusiness> ExtractedBusinesses => Set<ExtractedBusiness>();
    public DbSet<AppSetting> AppSettings => Set<AppSetting>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        modelBuilder.Entity<ScrapeJob>(entity =>
        {
            entity.ToTable("scrape_jobs");
            entity.HasKey(x => x.Id);
            entity.Property(x => x.Title).HasMaxLength(200).IsRequired();
            entity.Property(x => x.KeywordsJson).IsRequired();
            entity.Property(x => x.LocationsJson).IsRequired();
            entity.Property(x => x.CustomSubregions).HasMaxLength(500);
            entity.Property(x => x.LastError).HasMaxLength(1000);
            entity.HasIndex(x => x.CreatedAtUtc);
            // Cascade deletes are applied by EF for tracked children. SQLite enforces them at
            // database level only when foreign_keys is on, which SqlitePragmaInterceptor sets on
            // every connection it is attached to.
            entity.HasMany(x => x.SubQueries).WithOne(x => x.Job).HasForeignKey(x => x.JobId).OnDelete(DeleteBehavior.Cascade);
            entity.HasMany(x => x.Businesses).WithOne(x => x.Job).HasForeignKey(x => x.JobId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<ScrapeSubQuery>(entity =>
        {
            entity.ToTable("scrape_sub_queries");
            entity.HasKey(x => x.Id);
            entity.Property(x => x.Keyword).HasMaxLength(150).IsRequired();
            entity.Property(x => x.ProvinceName).HasMaxLength(80).IsRequired();
            entity.Property(x => x.DistrictName).HasMaxLength(120).IsRequired();
            entity.Property(x => x.QueryText).HasMaxLength(320).IsRequired();
            entity.Property(x => x.ErrorMessage).HasMaxLength(1000);
            // The column order is JobId, Status, SequenceOrder. A query that filters by job and
            // status and orders by sequence can use this index; a query that filters on Status
            // alone cannot.
            entity.HasIndex(x => new { x.JobId, x.Status, x.SequenceOrder });
        });

        modelBuilder.Entity<ExtractedBusiness>(entity =>
        {
            entity.ToTable("extracted_businesses");
            entity.HasKey(x => x.Id);
            entity.Property(x => x.PlaceId).HasMaxLength(160);
            entity.Property(x => x.DedupKey).HasMaxLength(200).IsRequired();
            entity.Property(x => x.Name).HasMaxLength(260).IsRequired();
            entity.Property(x => x.Category).HasMaxLength(160);
            entity.Property(x => x.City).HasMaxLength(80).IsRequired();
            entity.Property(x => x.District).HasMaxLength(120).IsRequired();
            entity.Property(x => x.Address).HasMaxLength(500);
            entity.Property(x => x.PhoneRaw).HasMaxLength(60);
            entity.Property(x => x.PhoneNormalized).HasMaxLength(40);
            entity.Property(x => x.WhatsAppNumber).HasMaxLength(20);
            entity.Property(x => x.Website).HasMaxLength(400);
            entity.Property(x => x.Email).HasMaxLength(200);
            entity.Property(x => x.InstagramUrl).HasMaxLength(300);
            entity.Property(x => x.FacebookUrl).HasMaxLength(300);
            entity.Property(x => x.LinkedInUrl).HasMaxLength(300);
            entity.Property(x => x.WhatsAppLink).HasMaxLength(300);
            entity.Property(x => x.BusinessStatus).HasMaxLength(100);
            // Rating is converted to a nullable double for storage, so a business without a rating
            // is stored as NULL rather than zero.
            entity.Property(x => x.Rating).HasConversion<double?>();
            entity.Property(x => x.MapsUrl).HasMaxLength(600);
            entity.Property(x => x.EnrichmentError).HasMaxLength(500);
            // DedupKey is unique only within a job. The same business may appear in different
            // jobs, but a second row with the same JobId and DedupKey fails with a constraint
            // error at SaveChanges.
            entity.HasIndex(x => new { x.JobId, x.DedupKey }).IsUnique();
            entity.HasIndex(x => new { x.JobId, x.HasWebsite, x.IsMobile, x.LeadScore });
        });

        modelBuilder.Entity<AppSetting>(entity =>
        {
            entity.ToTable("app_settings");
            // The setting name is the primary key, so each key exists at most once.
            // SqliteSettingsStore depends on this when it looks a row up by key and then updates
            // or inserts it.
            entity.HasKey(x => x.Key);
            entity.Property(x => x.Key).HasMaxLength(120);
            entity.Property(x => x.Value).IsRequired();
        });
    }
}
