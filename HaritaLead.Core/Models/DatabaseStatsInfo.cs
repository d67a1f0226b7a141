/*
 * Immutable snapshot of a database file's path, size and job and business totals.
 */
namespace HaritaLead.Core.Models;

public sealed record DatabaseStatsInfo(
    string DatabaseFilePath,
    long SizeBytes,
    int TotalJobs,
    int TotalBusinesses);
