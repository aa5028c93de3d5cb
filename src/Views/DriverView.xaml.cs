/*
 * Wires the driver page to a DriverViewModel built on a new DriverService. It scrolls the output
 * box to its end on every text change so appended output stays visible.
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
