/*
 * Gives the startup repair page a StartupRepairViewModel built on a fresh StartupRepairService.
 * The output box is scrolled to its bottom after every text change so new lines remain on screen.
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
