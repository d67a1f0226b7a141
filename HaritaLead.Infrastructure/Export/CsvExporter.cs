/*
 * Writes the businesses that the job repository returns for the given export options to a CSV
 * file, then reports counts about what was written. ExportAsync checks the options, loads the
 * rows, resolves the selected columns, and writes a header line followed by one line per row. Each
 * cell is turned into text by ReadColumnText and passed through EscapeCsv. Bad options, empty
 * results and I/O errors come back as failure results, while cancellation propagates as an
 * exception.
 */
using System.Text;
using HaritaLead.Core.Common;
using HaritaLead.Core.Enums;
using HaritaLead.Core.Interfaces;
using HaritaLead.Core.Models;

namespace HaritaLead.Infrastructure.Export;

/// <summary>
/// CSV disa aktarim servisi.
/// Kullanici tarafindan secilen sutunlari satir satir dosyaya yazar.
/// </summary>
public sealed class CsvExporter : ICsvExporter
{
    private readonly IJobRepository _jobRepository;

    public CsvExporter(IJobRepository jobRepository)
    {
        _jobRepository = jobRepository;
    }

    /// <inheritdoc />
    public async Task<Result<ExportResult>> ExportAsync(ExportOptions options, CancellationToken ct = default)
    {
        // Both option checks return before the repository is queried or any file is touched.
        if (options.JobIds.Count == 0)
        {
            return Result<ExportResult>.Failure("Dışa aktarım için en az bir tarama işi seçilmelidir.");
        }

        if (string.IsNullOrWhiteSpace(options.OutputFilePath))
        {
            return Result<ExportResult>.Failure("Hedef CSV dosya yolu boş olamaz.");
        }

        // The whole result set is loaded into memory first, so an empty set fails without creating
        // or overwriting the target file.
        var rows = await _jobRepository.GetBusinessesForExportAsync(options, ct);
        if (rows.Count == 0)
        {
            return Result<ExportResult>.Failure("Seçilen filtrelere uygun dışa aktarılacak işletme kaydı bulunamadı.");
        }

        try
        {
            var directory = Path.GetDirectoryName(options.OutputFilePath);
            // A bare file name has no directory part, so no directory is created and the file goes
            // to the current directory.
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The column list comes from the Excel exporter's resolver, and its keys must match
            // the cases in ReadColumnText.
            var columns = ClosedXmlExcelExporter.ResolveSelectedColumns(options.SelectedColumns);
            // Only null or empty falls back to a semicolon, so a whitespace delimiter such as a
            // tab is kept.
            var delimiter = string.IsNullOrEmpty(options.CsvDelimiter) ? ";" : options.CsvDelimiter;

            await using (var writer = new StreamWriter(
                options.OutputFilePath, 
                append: false, 
                encoding: new UTF8Encoding(encoderShouldEmitUTF8Identifier: true))) // Turkce karakterler ve Excel uyumu
            {
                // Header
                await writer.WriteLineAsync(string.Join(delimiter, columns.Select(c => EscapeCsv(c.DisplayName, delimiter))));

                foreach (var item in rows)
                {
                    // Cancellation is checked once per row, so a cancelled export stops between
                    // lines rather than mid-line.
                    ct.ThrowIfCancellationRequested();
                    var rowValues = columns.Select(c => EscapeCsv(ReadColumnText(item, c.Key), delimiter));
                    await writer.WriteLineAsync(string.Join(delimiter, rowValues));
                }
            }

            // The size is read after the writer is disposed, so all flushed bytes are counted,
            // including the UTF-8 byte order mark.
            var fileSize = new FileInfo(options.OutputFilePath).Length;
            var result = new ExportResult(
                options.OutputFilePath,
                rows.Count,
                rows.Count(r => !r.HasWebsite),
                rows.Count(r => r.IsMobile),
                rows.Count(r => !string.IsNullOrWhiteSpace(r.Email) || !string.IsNullOrWhiteSpace(r.InstagramUrl)),
                fileSize);

            return Result<ExportResult>.Success(result);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that the general catch below does not turn cancellation into a failure
            // result.
            throw;
        }
        catch (Exception ex)
        {
            return Result<ExportResult>.Failure("CSV dosyası oluşturulamadı: " + ex.Message);
        }
    }

    private static string ReadColumnText(ExtractedBusiness item, string colKey)
    {
        // Any key not listed yields an empty cell. A missing review count prints 0, and a business
        // without a website gets a marker text instead of a blank.
        return colKey switch
        {
            "name" => item.Name,
            "category" => item.Category ?? string.Empty,
            "city" => item.City,
            "district" => item.District,
            "phone_normalized" => item.PhoneNormalized ?? item.PhoneRaw ?? string.Empty,
            "phone_type" => item.PhoneType switch
            {
                PhoneType.Mobile => "Cep / WA",
                PhoneType.Landline => "Sabit",
                PhoneType.Special => "Kurumsal",
                _ => string.Empty
            },
            "whatsapp_number" => item.WhatsAppNumber ?? string.Empty,
            "website" => item.HasWebsite ? item.Website ?? string.Empty : "Web Sitesi Yok",
            "email" => item.Email ?? string.Empty,
            "instagram_url" => item.InstagramUrl ?? string.Empty,
            "facebook_url" => item.FacebookUrl ?? string.Empty,
            "linkedin_url" => item.LinkedInUrl ?? string.Empty,
            "whatsapp_link" => item.WhatsAppLink ?? string.Empty,
            "rating" => item.Rating?.ToString("0.0", TurkeyTimeHelper.TrCulture) ?? string.Empty,
            "review_count" => item.ReviewCount?.ToString() ?? "0",
            "address" => item.Address ?? string.Empty,
            "maps_url" => item.MapsUrl ?? string.Empty,
            "place_id" => item.PlaceId ?? string.Empty,
            "lead_score" => item.LeadScore.ToString(),
            "lead_tier" => item.LeadTier switch
            {
                LeadTier.Hot => "Sıcak Fırsat",
                LeadTier.Medium => "Orta",
                _ => "Düşük"
            },
            _ => string.Empty
        };
    }

    private static string EscapeCsv(string value, string delimiter)
    {
        // Null and empty values both become an empty cell.
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // Formula Injection Protection: =, +, -, @ gibi karakterlerle başlayan değerleri koruma
        if (value[0] is '=' or '+' or '-' or '@' or '\t' or '\r')
        {
            // For example, =SUM(A1) becomes 'SUM-safe text '=SUM(A1). The prefix is added before
            // quoting, so it stays inside any quotes added below.
            value = "'" + value;
        }

        // A value starting with a carriage return gets both the apostrophe prefix and quotes.
        var needsQuotes = value.Contains(delimiter, StringComparison.Ordinal) ||
                          value.Contains('"') ||
                          value.Contains('\n') ||
                          value.Contains('\r');

        if (needsQuotes)
        {
            // Inner quotes are doubled, so a"b is written as "a""b".
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        return value;
    }
}
