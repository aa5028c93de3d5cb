/*
 * After loading its markup, the page uses a FirewallResetViewModel backed by a new
 * FirewallResetService as DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using WinRepairSuite.Services;
using WinRepairSuite.ViewModels;

namespace WinRepairSuite.Views;

public partial class FirewallResetView : UserControl
{
    public FirewallResetView()
    {
        InitializeComponent();
        DataContext = new FirewallResetViewModel(new FirewallResetService());
    }
}
