/*
 * Gives the secure delete page a SecureDeleteViewModel built on a fresh SecureDeleteService. The
 * output box is scrolled to its final line whenever its text changes, keeping appended output in
 * view.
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
