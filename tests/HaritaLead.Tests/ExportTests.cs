using ClosedXML.Excel;
using HaritaLead.Core.Common;
using HaritaLead.Core.Enums;
using HaritaLead.Core.Interfaces;
using HaritaLead.Core.Models;
using Xunit;

namespace HaritaLead.Tests;

public class ExportTests
{
    [Fact]
    public async Task Excel_export_writes_chosen_columns_of_preset_rows_a_summary_and_amber_no_website_cells()
    {
        await using var services = await TestServices.CreateAsync();
        var repo = services.Get<IJobRepository>();
        var job = await JobSeed.JobAsync(repo);
        await JobSeed.AddAsync(repo, job, "Ekin Çiçek Evi", "0532 111 22 33");
        await JobSeed.AddAsync(repo, job, "Kuaför Zeynep", "0555 222 33 44", "https://zeynep.com.tr");
        await JobSeed.AddAsync(repo, job, "Berber Ali", "0216 333 44 55");
        var path = Path.Combine(services.Folder, "out", "liste.xlsx");

        var result = await services.Get<IExcelExporter>().ExportAsync(new ExportOptions([job.Id], path, FilterPreset: ExportFilterPreset.MobileOnly,
            SelectedColumns: [ExportColumnKeys.Website, ExportColumnKeys.Name, ExportColumnKeys.PhoneType]));

        Assert.True(result.IsSuccess, result.Error);
        Assert.Equal((2, 1, 2), (result.Value!.ExportedRowCount, result.Value.NoWebsiteRowCount, result.Value.MobileRowCount));
        using var book = new XLWorkbook(path);
        var sheet = book.Worksheet("İşletmeler");
        string[] Row(int r) => Enumerable.Range(1, 4).Select(c => sheet.Cell(r, c).GetString()).ToArray();
        Assert.Equal(["İşletme Adı", "Telefon Türü", "Web Sitesi", ""], Row(1));
        Assert.Equal(["Ekin Çiçek Evi", "Cep / WA", "Web Sitesi Yok", ""], Row(2));
        Assert.Equal(["Kuaför Zeynep", "Cep / WA", "https://zeynep.com.tr", ""], Row(3));
        Assert.True(sheet.Cell(4, 1).IsEmpty());
        var amber = XLColor.FromHtml("#FEF3C7");
        Assert.Equal(amber, sheet.Cell(2, 3).Style.Fill.BackgroundColor);
        Assert.NotEqual(amber, sheet.Cell(3, 3).Style.Fill.BackgroundColor);
        var summary = book.Worksheet("Özet Rapor");
        Assert.Equal(["Toplam Benzersiz İşletme", "2", "%100"], Enumerable.Range(1, 3).Select(c => summary.Cell(5, c).GetFormattedString()));
        Assert.Equal(["Web Sitesi Olmayan (Sıcak Fırsat)", "1", "%50,0"], Enumerable.Range(1, 3).Select(c => summary.Cell(6, c).GetFormattedString()));
    }

    [Fact]
    public async Task Csv_export_writes_a_bom_the_delimiter_quotes_and_the_formula_guard()
    {
        await using var services = await TestServices.CreateAsync();
        var repo = services.Get<IJobRepository>();
        var job = await JobSeed.JobAsync(repo);
        await JobSeed.AddAsync(repo, job, "=HYPERLINK(\"http://x\")", "0532 111 22 33");
        await JobSeed.AddAsync(repo, job, "Usta, Oto", "0216 333 44 55");
        var path = Path.Combine(services.Folder, "liste.csv");

        var result = await services.Get<ICsvExporter>().ExportAsync(new ExportOptions([job.Id], path, ExportFormat.Csv,
            SelectedColumns: [ExportColumnKeys.Name, ExportColumnKeys.City], CsvDelimiter: ","));

        Assert.True(result.IsSuccess, result.Error);
        Assert.Equal([0xEF, 0xBB, 0xBF], (await File.ReadAllBytesAsync(path))[..3]);
        Assert.Equal(["İşletme Adı,İl", "\"'=HYPERLINK(\"\"http://x\"\")\",İstanbul", "\"Usta, Oto\",İstanbul"], await File.ReadAllLinesAsync(path));
    }

    [Fact]
    public async Task Merged_export_of_two_jobs_keeps_one_row_per_business()
    {
        await using var services = await TestServices.CreateAsync();
        var repo = services.Get<IJobRepository>();
        var first = await JobSeed.JobAsync(repo);
        var second = await JobSeed.JobAsync(repo, "çiçekçi");
        const string maps = "https://www.google.com/maps/place/Ekin/data=!4m2!3m1!19sChIJekin01";
        await JobSeed.AddAsync(repo, first, "Ekin Çiçek Evi", "0532 111 22 33", mapsUrl: maps);
        await JobSeed.AddAsync(repo, second, "Ekin Çiçekçilik", mapsUrl: maps);
        await JobSeed.AddAsync(repo, second, "Berber Ali", "0216 333 44 55");
        var path = Path.Combine(services.Folder, "birlesik.csv");

        var result = await services.Get<ICsvExporter>().ExportAsync(new ExportOptions([first.Id, second.Id], path, ExportFormat.Csv,
            SelectedColumns: [ExportColumnKeys.Name], DeduplicateAcrossJobs: true));

        Assert.Equal(2, result.Value!.ExportedRowCount);
        Assert.Equal(["İşletme Adı", "Ekin Çiçek Evi", "Berber Ali"], await File.ReadAllLinesAsync(path));
    }

    [Fact]
    public async Task Exporters_refuse_an_export_without_a_job_or_without_rows()
    {
        await using var services = await TestServices.CreateAsync();
        var job = await JobSeed.JobAsync(services.Get<IJobRepository>());
        var path = Path.Combine(services.Folder, "bos.xlsx");
        Func<ExportOptions, Task<Result<ExportResult>>>[] exporters =
            [o => services.Get<IExcelExporter>().ExportAsync(o), o => services.Get<ICsvExporter>().ExportAsync(o)];

        foreach (var export in exporters)
        {
            Assert.Equal("Dışa aktarım için en az bir tarama işi seçilmelidir.", (await export(new ExportOptions([], path))).Error);
            Assert.Equal("Seçilen filtrelere uygun dışa aktarılacak işletme kaydı bulunamadı.", (await export(new ExportOptions([job.Id], path))).Error);
        }
        Assert.False(File.Exists(path));
    }
}
