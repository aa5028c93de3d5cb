/*
 * Loads the firewall reset page and binds it to a FirewallResetViewModel over a fresh
 * FirewallResetService.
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
