/*
 * Sets up the system file check page with an SfcViewModel over a freshly created SfcService. Every
 * change to the output box's text scrolls it to its last line, so the newest output is shown.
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
