/*
 * After loading its markup, the page uses a NetworkResetViewModel backed by a new
 * NetworkResetService as DataContext.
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
