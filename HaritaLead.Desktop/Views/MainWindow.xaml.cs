/*
 * Window code-behind that loads its XAML and binds to the given MainViewModel.
 */
using System.Windows;
using HaritaLead.Desktop.ViewModels;

namespace HaritaLead.Desktop.Views;

public partial class MainWindow : Window
{
    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
