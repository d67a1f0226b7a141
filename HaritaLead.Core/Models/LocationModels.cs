/*
 * Records for a province with its plate code and districts, and for a chosen province with
 * districts.
 */
namespace HaritaLead.Core.Models;

public sealed record ProvinceInfo(
    int PlateCode,
    string Name,
    IReadOnlyList<string> Districts);

public sealed record LocationSelection(
    string ProvinceName,
    IReadOnlyList<string> Districts);
