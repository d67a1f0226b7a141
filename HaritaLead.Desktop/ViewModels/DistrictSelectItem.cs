/*
 * Represents one district in a selectable list. The names are fixed at construction, while the
 * selection flag raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace HaritaLead.Desktop.ViewModels
{
    public sealed partial class DistrictSelectItem : ObservableObject
    {
        public string ProvinceName { get; }

        [ObservableProperty]
        private bool _isSelected;

        public DistrictSelectItem(string provinceName, string districtName, bool isSelected = false)
        {
            ProvinceName = provinceName;
            DistrictName = districtName;
            // Sets the field directly, so the initial value raises no change notification.
            _isSelected = isSelected;
        }

         public string DistrictName { get; }
    }
}
