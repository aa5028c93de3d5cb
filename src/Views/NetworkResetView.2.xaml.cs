/*
 * Loads the network reset page and binds it to a NetworkResetViewModel over a fresh
 * NetworkResetService.
 */
using System.Windows;
using System.Windows.Controls;
using WinRepairSuite.Services;
using WinRepairSuite.ViewModels;

namespace WinRepairSuite.Views;

public partial class NetworkResetView : UserControl
{
    public NetworkResetView()
    {
        InitializeComponent();
        DataContext = new NetworkResetViewModel(new NetworkResetService());
    }
}
