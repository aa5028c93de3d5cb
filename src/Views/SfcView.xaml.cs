/*
 * Creates an SfcService and passes it to an SfcViewModel that becomes the page's DataContext.
 * Whenever the output TextBox's text changes, it is scrolled to the end so appended lines stay in
 * view.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WinRepairSuite.Services;
using WinRepairSuite.ViewModels;

namespace WinRepairSuite.Views;

public partial class SfcView : UserControl
{
    public SfcView()
    {
        InitializeComponent();
        var service = new SfcService();
        DataContext = new SfcViewModel(service);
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
