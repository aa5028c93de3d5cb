/*
 * Loads the memory diagnostics page and binds it to a MemoryDiagViewModel over a fresh
 * MemoryDiagService.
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
