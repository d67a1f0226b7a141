/*
 * Records describing an export request and its outcome; the defaults let a caller give only job
 * ids and an output path.
 */
using HaritaLead.Core.Enums;

namespace HaritaLead.Core.Models;

public sealed record ExportOptions(
    IReadOnlyList<Guid> JobIds,
    string OutputFilePath,
    ExportFormat Format = ExportFormat.Excel,
    ExportFilterPreset FilterPreset = ExportFilterPreset.All,
    IReadOnlyCollection<string>? SelectedColumns = null,
    bool IncludeSummarySheet = true,
    bool HighlightNoWebsiteAmber = true,
    bool DeduplicateAcrossJobs = true,
    string CsvDelimiter = ";");

/// <summary>
/// Reports how many rows were written, three per-category row counts, and the output file's size in
/// bytes.
/// </summary>
public sealed record ExportResult(
    string OutputFilePath,
    int ExportedRowCount,
    int NoWebsiteRowCount,
    int MobileRowCount,
    int EnrichedRowCount,
    long FileSizeBytes);
