/*
 * Binds the startup repair page to a StartupRepairViewModel over a new StartupRepairService. Each
 * text change in the output TextBox scrolls it to the end, keeping the latest appended output
 * visible.
 */
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WinRepairSuite.Services;
using WinRepairSuite.ViewModels;

namespace WinRepairSuite.Views;

[SupportedOSPlatform("windows")]
public partial class StartupRepairView : UserControl
{
    public StartupRepairView()
    {
        InitializeComponent();
        DataContext = new StartupRepairViewModel(new StartupRepairService());
    }

    private void OutputTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is TextBox tb)
        {
            tb.ScrollToEnd();
        }
    }
}
