/*
 * Reads an embedded JSON list of provinces and their districts. The list is parsed once per
 * process and shared by every catalog instance. It supports lookup by plate code, by name, and by
 * substring search over province and district names. All name comparisons use Turkish culture
 * rules, so dotted and dotless i compare correctly. The first access to any member triggers the
 * load; a missing or unreadable resource surfaces there as InvalidOperationException.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using HaritaLead.Core.Common;
using HaritaLead.Core.Models;

namespace HaritaLead.Core.Domain;

public sealed class TurkeyLocationCatalog
{
    /// <summary>
    /// Lazy's default thread-safe mode runs LoadProvinces at most once, even under concurrent first
    /// access. An exception from the factory is cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<ProvinceInfo>> LazyProvinces = new(LoadProvinces);

    public IReadOnlyList<ProvinceInfo> AllProvinces => LazyProvinces.Value;

    public int TotalProvinceCount => AllProvinces.Count;

    /// <summary>
    /// Recomputed on every call by summing the district counts.
    /// </summary>
    public int TotalDistrictCount => AllProvinces.Sum(p => p.Districts.Count);

    public ProvinceInfo? GetByPlateCode(int plateCode)
    {
        // Linear scan that returns the first province with that plate code, or null.
        return AllProvinces.FirstOrDefault(p => p.PlateCode == plateCode);
    }

    public ProvinceInfo? GetByName(string provinceName)
    {
        if (string.IsNullOrWhiteSpace(provinceName))
        {
            return null;
        }

        var trimmed = provinceName.Trim();
        return AllProvinces.FirstOrDefault(p =>
            string.Equals(p.Name, trimmed, StringComparison.OrdinalIgnoreCase)
            || string.Compare(p.Name, trimmed, TurkeyTimeHelper.TrCulture, CompareOptions.IgnoreCase) == 0);
    }

    public IReadOnlyList<ProvinceInfo> SearchProvinces(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            // A blank query returns the shared cached list itself, not a filtered copy.
            return AllProvinces;
        }

        var q = query.Trim();
        // A province matches when the query appears in its name or in any district name. The whole
        // province comes back with all its districts, so a district-name query returns the
        // province that contains it.
        return AllProvinces
            .Where(p =>
                TurkeyTimeHelper.TrCulture.CompareInfo.IndexOf(p.Name, q, CompareOptions.IgnoreCase) >= 0
                || p.Districts.Any(d => TurkeyTimeHelper.TrCulture.CompareInfo.IndexOf(d, q, CompareOptions.IgnoreCase) >= 0))
            .ToList();
    }

    /// <summary>
    /// Provinces are ordered by plate code. Within each province, district names are trimmed and
    /// blanks dropped. Case-insensitive duplicates under tr-TR are removed, keeping the first
    /// occurrence. The rest are sorted with a case-sensitive tr-TR comparer.
    /// </summary>
    private static IReadOnlyList<ProvinceInfo> LoadProvinces()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // Must equal the manifest name of the embedded resource, or the load throws.
        const string resourceName = "HaritaLead.Core.Resources.turkey-locations.json";

        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Gömülü konum kataloğu bulunamadı: {resourceName}");

        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var raw = JsonSerializer.Deserialize<List<ProvinceDto>>(stream, options)
            ?? throw new InvalidOperationException("Türkiye konum kataloğu ayrıştırılamadı.");

        return raw
            .OrderBy(p => p.PlateCode)
            .Select(p => new ProvinceInfo(
                p.PlateCode,
                p.Name.Trim(),
                p.Districts
                    .Where(d => !string.IsNullOrWhiteSpace(d))
                    .Select(d => d.Trim())
                    .Distinct(StringComparer.Create(TurkeyTimeHelper.TrCulture, ignoreCase: true))
                    .OrderBy(d => d, StringComparer.Create(TurkeyTimeHelper.TrCulture, ignoreCase: false))
                    .ToList()))
            .ToList();
    }

    /// <summary>
    /// JSON properties bind case-insensitively. An absent Name or Districts keeps the empty default
    /// instead of null.
    /// </summary>
    private sealed class ProvinceDto
    {
        public int PlateCode { get; set; }
        public string Name { get; set; } = string.Empty;
        public List<string> Districts { get; set; } = new();
    }
}
