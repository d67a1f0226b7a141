/*
 * Holds one numbered search query pairing a keyword with a province and district.
 */
namespace HaritaLead.Core.Models;

public sealed record GridQueryItem(
    int SequenceOrder,
    string Keyword,
    string ProvinceName,
    string DistrictName,
    string QueryText);
