/*
 * The four navigation tabs of the desktop app: scanner, history, export and settings.
 */
namespace HaritaLead.Desktop.ViewModels;

public enum AppNavigationTab
{
    Scanner,
    History,
    Export,
    Settings
}
