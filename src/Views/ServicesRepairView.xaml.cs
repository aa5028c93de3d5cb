/*
 * Creates a ServicesRepairService and hands it to a ServicesRepairViewModel that becomes the
 * page's DataContext. Whenever the output TextBox's text changes, it is scrolled to the end so
 * newly appended lines are what the user sees.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WinRepairSuite.Services;
using WinRepairSuite.ViewModels;

namespace WinRepairSuite.Views;

public partial class ServicesRepairView : UserControl
{
    public ServicesRepairView()
    {
        InitializeComponent();
        var service = new ServicesRepairService();
        DataContext = new ServicesRepairViewModel(service);
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
    }
    
    private void OutputTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (sender is TextBox tb)
        {
            tb.ScrollToEnd();
        }
    }
}
