/*
 * Wraps an export column option as a row that the UI can toggle. It copies the option's key and
 * display name and starts IsSelected from the option's default.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HaritaLead.Core.Interfaces;
using HaritaLead.Core.Models;
using Microsoft.Win32;

namespace HaritaLead.Desktop.ViewModels;

public sealed partial class ExportColumnCheckItem : ObservableObject
{
    public string Key { get; }
    public string DisplayName { get; }

    /// <summary>
    /// The toolkit generates an IsSelected property that raises change notifications.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    public ExportColumnCheckItem(ExportColumnOption option)
    {
        Key = option.Key;
        DisplayName = option.DisplayName;
        _isSelected = option.IsSelectedByDefault;
    }
}
