/*
 * Hosts the disk check page. It wraps a new ChkdskService in a ChkdskViewModel as its DataContext
 * and scrolls the output box to the end whenever its text changes.
 */
using System.Windows;
using System.Windows.Controls;
using WinRepairSuite.ViewModels;
using WinRepairSuite.Services;

namespace WinRepairSuite.Views
{
    public partial class ChkdskView : UserControl
    {
        public ChkdskView()
        {
            InitializeComponent();
            var svc = new ChkdskService();
            DataContext = new ChkdskViewModel(svc);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e) { }

        private void OutputTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            (sender as TextBox)?.ScrollToEnd();
        }
    }
}
