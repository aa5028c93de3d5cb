/*
 * Sets up the services repair page with a ServicesRepairViewModel wrapping a newly created
 * ServicesRepairService. Each change to the output box's text scrolls it to the bottom, keeping
 * the most recent output on screen.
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
