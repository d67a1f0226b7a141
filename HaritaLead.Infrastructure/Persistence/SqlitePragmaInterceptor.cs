using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace HaritaLead.Infrastructure.Persistence;

/// <summary>
/// EF SQLite bağlantı açılışında PRAGMA ayarlarını uygular (WAL, timeout, senkron).
/// Her bağlantı açıldığında çalışır, böylece EF tarafından oluşturulan pooled bağlantılar da kapsanır.
/// </summary>
public sealed class SqlitePragmaInterceptor : DbConnectionInterceptor
{
    public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
    {
        ApplyPragmas(connection);
        RegisterTurkishLower(connection);
        base.ConnectionOpened(connection, eventData);
    }

    public override async Task ConnectionOpenedAsync(DbConnection connection, ConnectionEndEventData eventData, CancellationToken cancellationToken = default)
    {
        await ApplyPragmasAsync(connection, cancellationToken);
        RegisterTurkishLower(connection);
        await base.ConnectionOpenedAsync(connection, eventData, cancellationToken);
    }

    // SQLite'ın yerleşik lower() yalnızca ASCII harfleri küçültür; aramalar terimi tr-TR ile küçülttüğü için sütun da aynı kuralla küçültülür.
    private static void RegisterTurkishLower(DbConnection connection) =>
        ((SqliteConnection)connection).CreateFunction("lower", (string? s) => s?.ToLower(HaritaLead.Core.Common.TurkeyTimeHelper.TrCulture), isDeterministic: true);

    private static void ApplyPragmas(DbConnection connection)
    {
        using var cmd = connection.CreateCommand();
        // busy_timeout=5000 makes a locked database wait up to 5000 ms before reporting busy. The
        // WAL journal mode is recorded in the database file itself, while the other three settings
        // end when the connection closes.
        cmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000; PRAGMA foreign_keys=ON;";
        cmd.ExecuteNonQuery();
    }

    private static async Task ApplyPragmasAsync(DbConnection connection, CancellationToken ct)
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000; PRAGMA foreign_keys=ON;";
        await cmd.ExecuteNonQueryAsync(ct);
    }
}
