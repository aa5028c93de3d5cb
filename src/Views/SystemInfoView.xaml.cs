/*
 * After loading its markup, the page uses a SystemInfoViewModel over a new SystemInfoService as
 * DataContext; it has no handlers.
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
