/*
 * Sets up the DISM page with a DismViewModel over the field-held DismService. The output TextBox
 * is kept scrolled to its end after each change, so appended output is always in view.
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
