/*
 * Builds the DISM page, where a DismService held in a field backs a DismViewModel used as
 * DataContext. Every text change in the output box scrolls it to the bottom so the newest lines
 * stay visible.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WinRepairSuite.Services;
using WinRepairSuite.ViewModels;

namespace WinRepairSuite.Views;

public partial class DismView : UserControl
{
    private readonly DismService _dismService = new();

    public DismView()
    {
        InitializeComponent();
        DataContext = new DismViewModel(_dismService);
    }

    private void OutputTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (sender is TextBox tb)
        {
            tb.ScrollToEnd();
        }
    }
}
