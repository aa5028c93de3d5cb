/*
 * After loading its markup, the page uses a MemoryDiagViewModel backed by a new MemoryDiagService
 * as DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using WinRepairSuite.Services;
using WinRepairSuite.ViewModels;

namespace WinRepairSuite.Views;

public partial class MemoryDiagView : UserControl
{
    public MemoryDiagView()
    {
        InitializeComponent();
        DataContext = new MemoryDiagViewModel(new MemoryDiagService());
    }
}
