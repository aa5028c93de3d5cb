/*
 * Sets up the temp cleanup page with a TempCleanViewModel wrapping a newly created
 * TempCleanService. Each change to the output box's text scrolls it to the bottom, keeping the
 * most recent cleanup output on screen.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WinRepairSuite.Services;
using WinRepairSuite.ViewModels;

namespace WinRepairSuite.Views;

public partial class TempCleanView : UserControl
{
    public TempCleanView()
    {
        InitializeComponent();
        var service = new TempCleanService();
        DataContext = new TempCleanViewModel(service);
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
