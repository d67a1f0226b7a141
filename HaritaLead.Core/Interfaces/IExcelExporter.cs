/*
 * Exports leads to Excel as described by ExportOptions.
 */
using HaritaLead.Core.Common;
using HaritaLead.Core.Models;

namespace HaritaLead.Core.Interfaces;

public interface IExcelExporter
{
    Task<Result<ExportResult>> ExportAsync(ExportOptions options, CancellationToken ct = default);
}
