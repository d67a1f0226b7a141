/*
 * Window code-behind that loads its XAML and binds to the activation view model passed in.
 */
using System.Windows;
using HaritaLead.Desktop.ViewModels;

namespace HaritaLead.Desktop.Views;

public partial class LicenseActivationWindow : Window
{
    public LicenseActivationWindow(LicenseActivationViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
