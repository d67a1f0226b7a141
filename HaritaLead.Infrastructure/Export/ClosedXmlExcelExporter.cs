/*
 * Builds an .xlsx file from the businesses that the job repository returns for the given export
 * options. ExportAsync checks its inputs, loads the rows and decides which columns to write. It
 * then fills a "İşletmeler" data sheet with one row per business and can add a "Özet Rapor"
 * summary sheet. Expected problems come back as a Result failure with a Turkish message rather
 * than as an exception. The helpers are static and keep no state, so only the injected repository
 * is shared.
 */
using ClosedXML.Excel;
using HaritaLead.Core.Common;
using HaritaLead.Core.Enums;
using HaritaLead.Core.Interfaces;
using HaritaLead.Core.Models;

namespace HaritaLead.Infrastructure.Export;

public sealed class ClosedXmlExcelExporter : IExcelExporter
{
    /// <summary>
    /// Source of the rows; it is queried once per export with the full options object, so filtering
    /// by job, district and so on is decided there.
    /// </summary>
    private readonly IJobRepository _jobRepository;

    public ClosedXmlExcelExporter(IJobRepository jobRepository)
    {
        _jobRepository = jobRepository;
    }

    public async Task<Result<ExportResult>> ExportAsync(
        ExportOptions options,
        CancellationToken ct = default)
    {
        // The checks run in this order: no job ids, then a blank output path, then an empty query
        // result. Each returns a failure before any file or directory is touched.
        if (options.JobIds.Count == 0)
        {
            return Result<ExportResult>.Failure("Dışa aktarım için en az bir tarama işi seçilmelidir.");
        }

        if (string.IsNullOrWhiteSpace(options.OutputFilePath))
        {
            return Result<ExportResult>.Failure("Hedef Excel dosya yolu boş olamaz.");
        }

        // Load rows from database matching options
        var rows = await _jobRepository.GetBusinessesForExportAsync(options, ct);
        if (rows.Count == 0)
        {
            return Result<ExportResult>.Failure("Seçilen filtrelere uygun dışa aktarılacak işletme kaydı bulunamadı.");
        }

        try
        {
            // Ensure output directory exists
            var directory = Path.GetDirectoryName(options.OutputFilePath);
            // GetDirectoryName gives an empty string for a bare file name such as "leads.xlsx". In
            // that case no directory is created and the file is saved relative to the current
            // working directory.
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Column resolution never returns an empty list, because it falls back to the default
            // columns, so the data sheet always has at least one header cell.
            var exportColumns = ResolveSelectedColumns(options.SelectedColumns);

            using var workbook = new XLWorkbook();

            // ------------------------------------------------------
            // Sheet 1: İşletmeler (Businesses)
            // ------------------------------------------------------
            BuildBusinessesSheet(workbook, rows, exportColumns, options.HighlightNoWebsiteAmber);

            // ------------------------------------------------------
            // Sheet 2: Özet Rapor (Summary Report)
            // ------------------------------------------------------
            if (options.IncludeSummarySheet)
            {
                BuildSummarySheet(workbook, rows);
            }

            workbook.SaveAs(options.OutputFilePath);

            // Size falls back to 0 when the file cannot be found after saving, instead of throwing
            // from FileInfo.
            var fileSize = File.Exists(options.OutputFilePath)
                ? new FileInfo(options.OutputFilePath).Length
                : 0L;

            var result = new ExportResult(
                OutputFilePath: options.OutputFilePath,
                ExportedRowCount: rows.Count,
                NoWebsiteRowCount: rows.Count(r => !r.HasWebsite),
                MobileRowCount: rows.Count(r => r.IsMobile),
                EnrichedRowCount: rows.Count(r =>
                    !string.IsNullOrWhiteSpace(r.Email) || !string.IsNullOrWhiteSpace(r.InstagramUrl)),
                FileSizeBytes: fileSize);

            return Result<ExportResult>.Success(result);
        }
        catch (Exception ex)
        {
            return Result<ExportResult>.Failure($"Excel dosyası oluşturulamadı: {ex.Message}");
        }
    }

    /// <summary>
    /// Writes the header in row 1 and business i in Excel row i + 2, one column per resolved option
    /// in the order given. Styling is applied cell by cell as the cells are written.
    /// </summary>
    private static void BuildBusinessesSheet(
        XLWorkbook workbook,
        IReadOnlyList<ExtractedBusiness> rows,
        IReadOnlyList<ExportColumnOption> columns,
        bool highlightNoWebsiteAmber)
    {
        var ws = workbook.Worksheets.Add("İşletmeler");

        var headerFill = XLColor.FromHtml("#059669"); // Emerald 600
        var altRowFill = XLColor.FromHtml("#F8FAFC"); // Slate 50
        var amberFill = XLColor.FromHtml("#FEF3C7");  // Amber 100
        var amberText = XLColor.FromHtml("#92400E");  // Amber 800
        var borderLight = XLColor.FromHtml("#E2E8F0"); // Slate 200

        // A. Header Row Styling
        for (var i = 0; i < columns.Count; i++)
        {
            var cell = ws.Cell(1, i + 1);
            cell.Value = columns[i].DisplayName;
            
            cell.Style.Fill.BackgroundColor = headerFill;
            cell.Style.Font.FontColor = XLColor.White;
            cell.Style.Font.Bold = true;
            cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        }

        ws.Row(1).Height = 24;

        // B. Data Rows Population
        for (var r = 0; r < rows.Count; r++)
        {
            // Excel rows are 1-based and row 1 holds the header, so data starts at row 2.
            var excelRow = r + 2;
            var item = rows[r];

            for (var c = 0; c < columns.Count; c++)
            {
                var colKey = columns[c].Key;
                var cell = ws.Cell(excelRow, c + 1);

                PopulateCell(cell, item, colKey);

                // Zebra Striping
                if (r % 2 == 1)
                {
                    cell.Style.Fill.BackgroundColor = altRowFill;
                }

                // Sales Highlighting: No website -> Highlight Website column (Amber fill/text)
                if (highlightNoWebsiteAmber && colKey == "website" && !item.HasWebsite)
                {
                    cell.Style.Fill.BackgroundColor = amberFill;
                    cell.Style.Font.FontColor = amberText;
                    cell.Style.Font.Bold = true;
                }

                cell.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                cell.Style.Border.BottomBorderColor = borderLight;
            }
        }

        // C. Formatting & Usability
        ws.SheetView.FreezeRows(1);
        // RangeUsed covers the header and all data rows, so the filter buttons appear on row 1.
        // The null-conditional only matters if the sheet were empty.
        ws.RangeUsed()?.SetAutoFilter();
        // Column widths are fitted to content but clamped between 8 and 55, so long URLs or
        // addresses do not make columns very wide.
        ws.Columns(1, columns.Count).AdjustToContents(8d, 55d);
    }

    /// <summary>
    /// Writes a fixed layout: a title in row 1, a timestamp in row 2, a metrics table with its
    /// header in row 4 and data in rows 5–10, then a district table further down.
    /// </summary>
    private static void BuildSummarySheet(XLWorkbook workbook, IReadOnlyList<ExtractedBusiness> rows)
    {
        var ws = workbook.Worksheets.Add("Özet Rapor");

        var primary = XLColor.FromHtml("#059669");
        var darkSlate = XLColor.FromHtml("#0F172A");

        ws.Cell(1, 1).Value = "PinRadar Pro — Tarama ve Fırsat Özeti";
        ws.Cell(1, 1).Style.Font.Bold = true;
        ws.Cell(1, 1).Style.Font.FontSize = 14;
        ws.Cell(1, 1).Style.Font.FontColor = darkSlate;

        // The time is taken from the UTC clock and formatted through TurkeyTimeHelper.
        ws.Cell(2, 1).Value = $"Oluşturulma Tarihi: {TurkeyTimeHelper.FormatDateTime(DateTime.UtcNow, "dd.MM.yyyy HH:mm")} (TSİ)";
        ws.Cell(2, 1).Style.Font.FontColor = XLColor.FromHtml("#64748B");

        var total = rows.Count;
        var noWeb = rows.Count(r => !r.HasWebsite);
        var mobile = rows.Count(r => r.IsMobile);
        var enriched = rows.Count(r => !string.IsNullOrWhiteSpace(r.Email) || !string.IsNullOrWhiteSpace(r.InstagramUrl));
        var hotLeads = rows.Count(r => r.LeadTier == LeadTier.Hot);
        // Unrated businesses are left out of the average instead of counting as zero. If no
        // business has a rating, the average shown is 0.
        var ratings = rows.Where(r => r.Rating.HasValue).Select(r => r.Rating!.Value).ToList();
        // Average of decimal values rounded to two places, e.g. ratings 4.5, 4.0 and 3.8 give 4.1.
        // It is cast to double when stored in the tuple below.
        var avgRating = ratings.Count > 0 ? Math.Round(ratings.Average(), 2) : 0m;

        // Summary Metrics
        ws.Cell(4, 1).Value = "Metrik";
        ws.Cell(4, 2).Value = "Değer";
        ws.Cell(4, 3).Value = "Oran";

        ws.Range(4, 1, 4, 3).Style.Fill.BackgroundColor = primary;
        ws.Range(4, 1, 4, 3).Style.Font.FontColor = XLColor.White;
        ws.Range(4, 1, 4, 3).Style.Font.Bold = true;

        // The value slot is typed object because it mixes int counts and the double average. The
        // slot is converted with XLCellValue.FromObject when it is written.
        var summaryItems = new (string, object, string)[]
        {
            ("Toplam Benzersiz İşletme", total, "%100"),
            ("Web Sitesi Olmayan (Sıcak Fırsat)", noWeb, FormatPct(noWeb, total)),
            ("Cep Telefonlu / WhatsApp", mobile, FormatPct(mobile, total)),
            ("E-Posta / Instagram Zenginleştirilen", enriched, FormatPct(enriched, total)),
            ("Sıcak Lead (Skor >= 75)", hotLeads, FormatPct(hotLeads, total)),
            ("Ortalama Google Puanı", (double)avgRating, "-")
        };

        for (var i = 0; i < summaryItems.Length; i++)
        {
            var row = 5 + i;
            ws.Cell(row, 1).Value = summaryItems[i].Item1;
            ws.Cell(row, 2).Value = XLCellValue.FromObject(summaryItems[i].Item2, null);
            ws.Cell(row, 3).Value = summaryItems[i].Item3;
        }

        // Top Districts Breakdown
        var startDistrictRow = 5 + summaryItems.Length + 2;
        ws.Cell(startDistrictRow - 1, 1).Value = "İlçe Bazlı Dağılım (İlk 30)";
        ws.Cell(startDistrictRow - 1, 1).Style.Font.Bold = true;

        var districtCols = new[] { "İl", "İlçe", "Toplam", "Web Sitesiz", "Cep / WA" };
        for (var i = 0; i < districtCols.Length; i++)
        {
            var cell = ws.Cell(startDistrictRow, i + 1);
            cell.Value = districtCols[i];
            cell.Style.Fill.BackgroundColor = darkSlate;
            cell.Style.Font.FontColor = XLColor.White;
            cell.Style.Font.Bold = true;
        }

        // Groups by the (City, District) pair, so a district name that appears in two cities gives
        // two rows. Districts are ranked by how many businesses lack a website, ties are broken by
        // total, and only the first 30 are kept.
        var districtGroups = rows
            .GroupBy(b => (b.City, b.District))
            .Select(g => new
            {
                g.Key.City,
                g.Key.District,
                Total = g.Count(),
                NoWebsite = g.Count(x => !x.HasWebsite),
                Mobile = g.Count(x => x.IsMobile)
            })
            .OrderByDescending(x => x.NoWebsite)
            .ThenByDescending(x => x.Total)
            .Take(30)
            .ToList();

        for (var i = 0; i < districtGroups.Count; i++)
        {
            var row = startDistrictRow + 1 + i;
            var item = districtGroups[i];
            ws.Cell(row, 1).Value = item.City;
            ws.Cell(row, 2).Value = item.District;
            ws.Cell(row, 3).Value = item.Total;
            ws.Cell(row, 4).Value = item.NoWebsite;
            ws.Cell(row, 5).Value = item.Mobile;
        }

        ws.Columns(1, 5).AdjustToContents(10d, 45d);
    }

    /// <summary>
    /// Writes one value for one column key and adds hyperlinks or number formats where useful. A
    /// key with no matching case leaves the cell empty. Missing text values are shown as "-".
    /// </summary>
    private static void PopulateCell(IXLCell cell, ExtractedBusiness item, string colKey)
    {
        switch (colKey)
        {
            case "lead_score":
                cell.Value = item.LeadScore;
                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                break;
            case "lead_tier":
                // Any tier other than Medium or Hot, including ones added later, is labelled
                // "Düşük".
                cell.Value = item.LeadTier switch
                {
                    LeadTier.Medium => "Orta",
                    LeadTier.Hot => "Sıcak Fırsat",
                    _ => "Düşük"
                };
                break;
            case "name":
                cell.Value = item.Name;
                break;
            case "category":
                cell.Value = item.Category ?? "-";
                break;
            case "city":
                cell.Value = item.City;
                break;
            case "district":
                cell.Value = item.District;
                break;
            case "phone_normalized":
                // Prefers the normalized number, then the raw one, then "-".
                cell.Value = item.PhoneNormalized ?? item.PhoneRaw ?? "-";
                break;
            case "phone_type":
                cell.Value = item.PhoneType switch
                {
                    PhoneType.Mobile => "Cep / WA",
                    PhoneType.Landline => "Sabit",
                    PhoneType.Special => "Kurumsal",
                    _ => "-"
                };
                break;
            case "whatsapp_number":
                if (!string.IsNullOrWhiteSpace(item.WhatsAppNumber))
                {
                    cell.Value = item.WhatsAppNumber;
                    // The link is built by appending the stored number to the wa.me base without
                    // further checks, so its format depends on how WhatsAppNumber was stored.
                    cell.SetHyperlink(new XLHyperlink($"https://wa.me/{item.WhatsAppNumber}"));
                    cell.Style.Font.FontColor = XLColor.FromHtml("#059669");
                }
                else
                {
                    cell.Value = "-";
                }
                break;
            case "website":
                // A business is shown as having no website if either the flag is false or the URL
                // is blank. The link is only added when the URL parses as absolute, so
                // "example.com" stays plain text.
                if (!item.HasWebsite || string.IsNullOrWhiteSpace(item.Website))
                {
                    cell.Value = "Web Sitesi Yok";
                }
                else
                {
                    cell.Value = item.Website;
                    if (Uri.TryCreate(item.Website, UriKind.Absolute, out var uri))
                    {
                        cell.SetHyperlink(new XLHyperlink(uri));
                    }
                }
                break;
            case "email":
                cell.Value = item.Email ?? "-";
                break;
            case "instagram_url":
                cell.Value = item.InstagramUrl ?? "-";
                if (!string.IsNullOrWhiteSpace(item.InstagramUrl) && Uri.TryCreate(item.InstagramUrl, UriKind.Absolute, out var iuri))
                {
                    cell.SetHyperlink(new XLHyperlink(iuri));
                }
                break;
            case "facebook_url":
                cell.Value = item.FacebookUrl ?? "-";
                break;
            case "linkedin_url":
                cell.Value = item.LinkedInUrl ?? "-";
                break;
            case "whatsapp_link":
                cell.Value = item.WhatsAppLink ?? "-";
                if (!string.IsNullOrWhiteSpace(item.WhatsAppLink) && Uri.TryCreate(item.WhatsAppLink, UriKind.Absolute, out var wuri))
                {
                    cell.SetHyperlink(new XLHyperlink(wuri));
                }
                break;
            case "rating":
                if (item.Rating.HasValue)
                {
                    // Rating is cast to double for the cell and shown with one decimal, e.g. 4.25
                    // is displayed as 4.3 while the cell keeps the full value.
                    cell.Value = (double)item.Rating.Value;
                    cell.Style.NumberFormat.Format = "0.0";
                }
                else
                {
                    cell.Value = "-";
                }
                break;
            case "review_count":
                // A missing review count is written as the number 0, not "-", so the column stays
                // numeric for sorting and filtering.
                cell.Value = item.ReviewCount ?? 0;
                break;
            case "address":
                cell.Value = item.Address ?? "-";
                break;
            case "maps_url":
                cell.Value = item.MapsUrl ?? "-";
                if (!string.IsNullOrWhiteSpace(item.MapsUrl) && Uri.TryCreate(item.MapsUrl, UriKind.Absolute, out var murl))
                {
                    cell.SetHyperlink(new XLHyperlink(murl));
                }
                break;
            case "place_id":
                cell.Value = item.PlaceId ?? "-";
                break;
        }
    }

    /// <summary>
    /// Returns the columns from GetDefaultColumns whose keys appear in the selection. Keys are
    /// matched ignoring case, and the output keeps the default list's order rather than the
    /// caller's order. Duplicate and unknown keys are dropped. A null or empty selection, or one
    /// where nothing matches, returns the default-selected columns. For example, ["NAME", "foo"]
    /// returns only the name column.
    /// </summary>
    internal static IReadOnlyList<ExportColumnOption> ResolveSelectedColumns(IReadOnlyCollection<string>? selectedKeys)
    {
        var allAvailable = ExportColumnKeys.GetDefaultColumns();

        if (selectedKeys == null || selectedKeys.Count == 0)
        {
            return allAvailable.Where(c => c.IsSelectedByDefault).ToList();
        }

        var selectedSet = new HashSet<string>(selectedKeys, StringComparer.OrdinalIgnoreCase);
        var resolved = allAvailable.Where(c => selectedSet.Contains(c.Key)).ToList();

        return resolved.Count > 0 ? resolved : allAvailable.Where(c => c.IsSelectedByDefault).ToList();
    }

    /// <summary>
    /// Returns part/total as a percentage rounded to one decimal and prefixed with "%". The number
    /// is formatted with TurkeyTimeHelper.TrCulture, e.g. 7 of 24 gives 29.1666… and is written as
    /// 29.2 with that culture's decimal separator. A total of zero or less returns "%0", which
    /// avoids dividing by zero.
    /// </summary>
    private static string FormatPct(int part, int total)
    {
        if (total <= 0)
        {
            return "%0";
        }

        return $"%{Math.Round(part * 100.0 / total, 1).ToString("0.0", TurkeyTimeHelper.TrCulture)}";
    }
}
