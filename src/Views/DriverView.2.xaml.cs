/*
 * Gives the driver page a DriverViewModel over a fresh DriverService. Any change to the output
 * box's text scrolls it to the last line.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WinRepairSuite.Services;
using WinRepairSuite.ViewModels;

namespace WinRepairSuite.Views;

public partial class DriverView : UserControl
{
    public DriverView()
    {
        InitializeComponent();
        DataContext = new DriverViewModel(new DriverService());
    }

    private void OutputTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (sender is TextBox tb)
        {
            tb.ScrollToEnd();
        }
    }
}
