/*
 * Creates a TempCleanService and passes it to a TempCleanViewModel that becomes the page's
 * DataContext. Whenever the output TextBox's text changes, it is scrolled to the end so freshly
 * appended lines are what the user sees.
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
