/*
 * Exports leads to CSV as described by ExportOptions.
 */
using HaritaLead.Core.Common;
using HaritaLead.Core.Models;

namespace HaritaLead.Core.Interfaces;

public interface ICsvExporter
{
    Task<Result<ExportResult>> ExportAsync(ExportOptions options, CancellationToken ct = default);
}
