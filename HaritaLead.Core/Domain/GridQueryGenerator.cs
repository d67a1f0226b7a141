/*
 * Turns a search request into numbered query strings, one per keyword and district and, when
 * custom subregions are given, one per subregion too. Keywords and subregions come from free text
 * via ParseCommaOrLineTokens. Districts come from the request or else from the location catalog.
 * Duplicate query texts are dropped case-insensitively, and row numbers run without gaps from 1.
 */
using HaritaLead.Core.Common;
using HaritaLead.Core.Models;

namespace HaritaLead.Core.Domain;

/// <summary>
/// Anahtar kelime × il × ilçe grid sorguları. Alt bölgeler (mahalle/semt) isteğe bağlıdır.
/// </summary>
public static class GridQueryGenerator
{
    public static IReadOnlyList<string> ParseCommaOrLineTokens(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return Array.Empty<string>();
        }

        // Splits on commas, semicolons and line breaks, trims, drops blanks and removes
        // case-insensitive duplicates under TurkeyTimeHelper.TrCulture, keeping the first
        // spelling.
        return raw.Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Trim())
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Distinct(StringComparer.Create(TurkeyTimeHelper.TrCulture, ignoreCase: true))
            .ToList();
    }

    public static IReadOnlyList<GridQueryItem> Generate(SearchRequest request, TurkeyLocationCatalog catalog)
    {
        var keywords = ParseCommaOrLineTokens(request.KeywordsRaw);
        if (keywords.Count == 0 || request.Locations.Count == 0)
        {
            return Array.Empty<GridQueryItem>();
        }

        var subregions = ParseCommaOrLineTokens(request.CustomSubregions);
        var seen = new HashSet<string>(StringComparer.Create(TurkeyTimeHelper.TrCulture, ignoreCase: true));
        var rows = new List<GridQueryItem>();
        var rowNo = 1;

        foreach (var loc in request.Locations)
        {
            // When the catalog knows the province, its stored name is used. Otherwise the
            // request's trimmed name is used.
            var province = catalog.GetByName(loc.ProvinceName);
            var provinceName = province?.Name ?? loc.ProvinceName.Trim();
            // Explicit districts win. With none, the catalog's districts are used, and if that is
            // still empty a single "Merkez" is added.
            var districtNames = loc.Districts.Count > 0
                ? loc.Districts.Where(d => !string.IsNullOrWhiteSpace(d))
                    .Select(d => d.Trim()).ToList()
                : province?.Districts.ToList() ?? new List<string>();

            if (districtNames.Count == 0)
            {
                districtNames.Add("Merkez");
            }

            foreach (var districtName in districtNames)
            {
                foreach (var keyword in keywords)
                {
                    // When subregions exist, each keyword and district pair emits only subregion
                    // rows, and the continue skips the plain district row.
                    if (subregions.Count > 0)
                    {
                        foreach (var subregion in subregions)
                        {
                            var queryText = BuildQueryText(keyword, provinceName, districtName, subregion);
                            // A query text already seen in any earlier location is skipped without
                            // using a row number.
                            if (!seen.Add(queryText))
                            {
                                continue;
                            }

                            rows.Add(new GridQueryItem(
                                rowNo++,
                                keyword,
                                provinceName,
                                $"{districtName} ({subregion})",
                                queryText));
                        }

                        continue;
                    }

                    var queryText2 = BuildQueryText(keyword, provinceName, districtName, subregion: null);
                    if (!seen.Add(queryText2))
                    {
                        continue;
                    }

                    rows.Add(new GridQueryItem(
                        rowNo++,
                        keyword,
                        provinceName,
                        districtName,
                        queryText2));
                }
            }
        }

        return rows;
    }

    /// <summary>
    /// Examples with keyword "kuaför" and province "İzmir": "Bornova" gives "Bornova İzmir kuaför",
    /// while "Merkez" or a district named like the province gives "İzmir Merkez kuaför". Subregion
    /// "Alsancak" gives "Alsancak Konak İzmir kuaför" under district "Konak", but "Alsancak İzmir
    /// kuaför" under "Merkez".
    /// </summary>
    private static string BuildQueryText(string keyword, string provinceName, string districtName, string? subregion)
    {
        var kw = keyword.Trim();
        var prov = provinceName.Trim();
        var dist = districtName.Trim();
        string loc;

        if (!string.IsNullOrWhiteSpace(subregion))
        {
            var sub = subregion.Trim();
            loc = string.Equals(dist, "Merkez", StringComparison.OrdinalIgnoreCase)
                ? $"{sub} {prov}"
                : $"{sub} {dist} {prov}";
        }
        else if (string.Equals(dist, "Merkez", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(dist, prov, StringComparison.OrdinalIgnoreCase))
        {
            loc = $"{prov} Merkez";
        }
        else
        {
            loc = $"{dist} {prov}";
        }

        return $"{loc} {kw}";
    }
}
