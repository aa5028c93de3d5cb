/*
 * Only initializes the readme page's markup, with no view model or handlers.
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
