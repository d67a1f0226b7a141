/*
 * Immutable district-province pair whose Label reads the district name, then the province in
 * parentheses.
 */
namespace HaritaLead.Desktop.ViewModels
{
    public sealed record SelectedDistrictChip(string ProvinceName, string DistrictName)
    {
        public string Label => $"{DistrictName} ({ProvinceName})";
    }
}
