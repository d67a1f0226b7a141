/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace HaritaLead.Desktop.Views;

public partial class BusinessDetailDrawer : UserControl
{
    public BusinessDetailDrawer()
    {
        InitializeComponent();
    }
}
