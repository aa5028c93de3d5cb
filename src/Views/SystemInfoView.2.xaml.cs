/*
 * Loads the system info page and binds it to a SystemInfoViewModel wrapping a fresh
 * SystemInfoService, with no event handling.
 */
using System.Management;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using WinRepairSuite.Services;
using WinRepairSuite.ViewModels;

namespace WinRepairSuite.Views;

public partial class SystemInfoView : UserControl
{
    public SystemInfoView()
    {
        InitializeComponent();
        DataContext = new SystemInfoViewModel(new SystemInfoService());
    }
}
