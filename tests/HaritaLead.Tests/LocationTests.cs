/*
 * Checks the location catalog and the grid query generator through the program's own composition.
 * One catalog is resolved once and shared by every test. Generate tests build requests with
 * Request and compare query texts, their order and the province and district labels.
 */
using HaritaLead.Core.Domain;
using HaritaLead.Core.Enums;
using HaritaLead.Core.Models;
using HaritaLead.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace HaritaLead.Tests;

public class LocationTests
{
    private static readonly TurkeyLocationCatalog Catalog =
        new ServiceCollection().AddHaritaLeadInfrastructure().BuildServiceProvider().GetRequiredService<TurkeyLocationCatalog>();

    [Fact]
    public void Catalog_loads_every_province_in_plate_code_order_with_all_districts()
    {
        Assert.Equal(Enumerable.Range(1, 81), Catalog.AllProvinces.Select(p => p.PlateCode));
        Assert.Equal(973, Catalog.TotalDistrictCount);
        Assert.Equal(51, Catalog.AllProvinces.Count(p => p.Districts.Contains("Merkez")));
        Assert.Equal("İstanbul", Catalog.GetByPlateCode(34)!.Name);
    }

    [Theory]
    [InlineData("istanbul")]
    [InlineData("İSTANBUL")]
    [InlineData(" İstanbul ")]
    public void GetByName_uses_turkish_case_rules(string name)
    {
        // All three spellings resolve to plate code 34, so the lookup trims spaces and folds case
        // by Turkish rules, where lowercase 'i' pairs with 'İ' and not with 'I'.
        Assert.Equal(34, Catalog.GetByName(name)!.PlateCode);
    }

    [Fact]
    public void Search_by_district_returns_its_province_and_the_default_selection_exists()
    {
        Assert.Equal(["İstanbul"], Catalog.SearchProvinces("kadıköy").Select(p => p.Name));
        Assert.Equal(81, Catalog.SearchProvinces(" ").Count);
        var istanbul = Catalog.GetByName("İstanbul")!;
        Assert.All(new[] { "Kadıköy", "Beşiktaş", "Üsküdar" }, d => Assert.Contains(d, istanbul.Districts));
    }

    [Fact]
    public void Generate_expands_a_province_without_districts_and_drops_duplicate_queries()
    {
        // Comma and semicolon both split keywords, and the two spellings that differ only in case
        // count once. Both selections name the same province, once with no districts and once with
        // Merkez.
        var request = Request("Diş Kliniği, diş kliniği; Veteriner", "",
            new LocationSelection("bayburt", []), new LocationSelection("Bayburt", ["Merkez"]));

        var rows = GridQueryGenerator.Generate(request, Catalog);

        // 3 districts × 2 distinct keywords = 6 rows. Merkez appears once though it is selected
        // twice, and its query puts the province before "Merkez" instead of after the district.
        Assert.Equal(
            [
                "Aydıntepe Bayburt Diş Kliniği", "Aydıntepe Bayburt Veteriner",
                "Demirözü Bayburt Diş Kliniği", "Demirözü Bayburt Veteriner",
                "Bayburt Merkez Diş Kliniği", "Bayburt Merkez Veteriner"
            ],
            rows.Select(r => r.QueryText));
        Assert.Equal(Enumerable.Range(1, 6), rows.Select(r => r.SequenceOrder));
        Assert.All(rows, r => Assert.Equal("Bayburt", r.ProvinceName));
    }

    [Fact]
    public void Generate_crosses_districts_with_subregions()
    {
        // Newline-separated subregions are crossed with each district: 2 × 2 = 4 rows. A Merkez
        // district drops its name, so the subregion goes straight before the province.
        var request = Request("Kuaför", "Moda\nCaddebostan",
            new LocationSelection("İstanbul", ["Kadıköy"]), new LocationSelection("Bayburt", ["Merkez"]));

        var rows = GridQueryGenerator.Generate(request, Catalog);

        Assert.Equal(
            ["Moda Kadıköy İstanbul Kuaför", "Caddebostan Kadıköy İstanbul Kuaför", "Moda Bayburt Kuaför", "Caddebostan Bayburt Kuaför"],
            rows.Select(r => r.QueryText));
        Assert.Equal("Kadıköy (Moda)", rows[0].DistrictName);
        // Text holding only separators and spaces yields no keywords, so no rows at all.
        Assert.Empty(GridQueryGenerator.Generate(Request(" , ", "", new LocationSelection("İstanbul", [])), Catalog));
    }

    private static SearchRequest Request(string keywords, string subregions, params LocationSelection[] locations) =>
        new(keywords, locations, subregions, ScrapeSpeedProfile.Fast, HighlightNoWebsite: true, EnrichWebsites: false);
}
