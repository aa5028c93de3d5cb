/*
 * Hosts the cache rebuild page. It wraps a new CacheRebuildService in a CacheRebuildViewModel,
 * uses that as the DataContext and keeps the output box scrolled to the end.
 */
using System.Windows;
using System.Windows.Controls;
using WinRepairSuite.ViewModels;
using WinRepairSuite.Services;

namespace WinRepairSuite.Views
{
    /// <summary>
    /// Interaction logic for CacheRebuildView.xaml
    /// </summary>
    public partial class CacheRebuildView : UserControl
    {
        public CacheRebuildView()
        {
            InitializeComponent();
            var svc = new CacheRebuildService();
            DataContext = new CacheRebuildViewModel(svc);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Runs on every text change so the latest output line stays in view. A sender that is not
        /// a TextBox does nothing.
        /// </summary>
        private void OutputTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            (sender as TextBox)?.ScrollToEnd();
        }
    }
}
