/*
 * Binds the secure delete page to a SecureDeleteViewModel over a new SecureDeleteService. On each
 * text change, it scrolls the output TextBox to its end so the latest progress lines remain
 * visible.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WinRepairSuite.Services;
using WinRepairSuite.ViewModels;

namespace WinRepairSuite.Views;

public partial class SecureDeleteView : UserControl
{
    public SecureDeleteView()
    {
        InitializeComponent();
        DataContext = new SecureDeleteViewModel(new SecureDeleteService());
    }

    private void OutputTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (sender is TextBox tb)
        {
            tb.ScrollToEnd();
        }
    }
}
