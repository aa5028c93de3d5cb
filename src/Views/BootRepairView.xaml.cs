/*
 * Hosts the boot repair page. It wraps a new BootRepairService in a BootRepairViewModel, uses that
 * as the DataContext and keeps the output box scrolled to its newest text.
 */
using System.Windows;
using System.Windows.Controls;
using WinRepairSuite.ViewModels;
using WinRepairSuite.Services;

namespace WinRepairSuite.Views
{
    /// <summary>
    /// Interaction logic for BootRepairView.xaml
    /// </summary>
    public partial class BootRepairView : UserControl
    {
        public BootRepairView()
        {
            InitializeComponent();
            var svc = new BootRepairService();
            DataContext = new BootRepairViewModel(svc);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Scrolls after every change so that appended output stays visible. The cast skips senders
        /// that are not text boxes.
        /// </summary>
        private void OutputTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            (sender as TextBox)?.ScrollToEnd();
        }
    }
}
