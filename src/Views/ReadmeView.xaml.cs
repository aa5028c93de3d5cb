/*
 * Loads the readme page's markup and sets no DataContext or other behaviour.
 */
using System.Windows;
using System.Windows.Controls;

namespace WinRepairSuite.Views;

public partial class ReadmeView : UserControl
{
    public ReadmeView()
    {
        InitializeComponent();
    }
}
