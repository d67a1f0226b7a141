/*
 * Builds the program's own service composition on a database in a new temporary folder per
 * instance. CreateAsync sets the database path, then applies caller options, then overrides, and
 * initialises the database. DisposeAsync releases the provider, clears SQLite pools and deletes
 * the folder.
 */
using HaritaLead.Core.Interfaces;
using HaritaLead.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace HaritaLead.Tests;

/// <summary>
/// The program's own composition (AddHaritaLeadInfrastructure) on a temporary database.
/// </summary>
public sealed class TestServices : IAsyncDisposable
{
    public ServiceProvider Provider { get; }

    public string Folder { get; }

    private TestServices(ServiceProvider provider, string folder)
    {
        Provider = provider;
        Folder = folder;
    }

    public static async Task<TestServices> CreateAsync(
        Action<HaritaLeadOptions>? configure = null,
        Action<IServiceCollection>? overrides = null)
    {
        var folder = Path.Combine(Path.GetTempPath(), "haritalead-tests", Guid.NewGuid().ToString("N"));
        var services = new ServiceCollection();
        services.AddHaritaLeadInfrastructure(options =>
        {
            options.DatabasePath = Path.Combine(folder, "haritalead.db");
            // Runs after the default path is set, so a caller may move DatabasePath, as the backup
            // test does.
            configure?.Invoke(options);
        });
        // Registered after the program's services, so these registrations can adjust or replace
        // them.
        overrides?.Invoke(services);
        var result = new TestServices(services.BuildServiceProvider(), folder);
        await result.Get<IJobRepository>().InitializeDatabaseAsync();
        return result;
    }

    public T Get<T>() where T : notnull => Provider.GetRequiredService<T>();

    public async ValueTask DisposeAsync()
    {
        await Provider.DisposeAsync();
        // Pooled connections keep the database file open; clearing them lets the folder be
        // deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // An IOException during deletion is ignored, so leftover files don't fail a test.
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
