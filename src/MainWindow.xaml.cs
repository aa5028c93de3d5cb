/*
 * Code-behind for the borderless shell window. It binds a NavigationViewModel as DataContext and
 * replays a fade-and-slide animation whenever the view model reports a new CurrentView. It
 * implements the custom caption buttons and keeps the maximize button's glyph and tooltip in step
 * with WindowState. Once a native handle exists, it asks the Desktop Window Manager for rounded
 * corners. It also sends Ctrl plus the slash or numpad divide key to the search box.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;

using WinRepairSuite.ViewModels;

namespace WinRepairSuite
{
    [SupportedOSPlatform("windows")]
    public partial class MainWindow : Window
    {
        private const string MaximizeGlyph = "\uE922";
        private const string RestoreGlyph = "\uE923";

        /// <summary>
        /// The value is passed by reference together with its byte size, as the native API expects.
        /// </summary>
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(nint hwnd, DwmWindowAttribute attribute, ref int value, int size);

        public MainWindow()
        {
            InitializeComponent();
            var viewModel = new NavigationViewModel();
            DataContext = viewModel;
            viewModel.PropertyChanged += OnViewModelPropertyChanged;
            PreviewKeyDown += OnPreviewKeyDown;
            // StateChanged fires for every state change, not only for clicks on the caption
            // buttons, so the glyph follows every path. The direct call after it sets the initial
            // glyph.
            StateChanged += (_, _) => UpdateMaximizeGlyph();
            UpdateMaximizeGlyph();
        }

        /// <summary>
        /// Runs after the native window exists. In the constructor WindowInteropHelper.Handle would
        /// still be zero.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            nint hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd == IntPtr.Zero) return;

            // If dwmapi or this export is missing, the exception is swallowed and the window opens
            // with default corners.
            try
            {
                int preference = (int)DwmWindowCornerPreference.Round;
                DwmSetWindowAttribute(hwnd, DwmWindowAttribute.WindowCornerPreference, ref preference, sizeof(int));
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(NavigationViewModel.CurrentView))
                AnimatePageIn();
        }

        /// <summary>
        /// Starts the content fully transparent and 14 pixels lower, then eases both values back to
        /// rest. The slide runs 40 ms longer than the fade. BeginAnimation replaces any running
        /// animation on the same property, so quick navigation restarts the effect cleanly.
        /// </summary>
        private void AnimatePageIn()
        {
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)) { EasingFunction = ease };
            var slide = new DoubleAnimation(14, 0, TimeSpan.FromMilliseconds(260)) { EasingFunction = ease };
            ContentHost.BeginAnimation(UIElement.OpacityProperty, fade);
            ContentTranslate.BeginAnimation(TranslateTransform.YProperty, slide);
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+/ (main keyboard or numpad) jumps to the search box.
            if (e.Key != Key.OemQuestion && e.Key != Key.Divide) return;
            // Only checks that Control is among the held modifiers, so Ctrl+Shift with the same
            // key also matches.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control) return;

            SearchBox.Focus();
            SearchBox.SelectAll();
            // Marking the event handled stops the key from reaching the control that had focus.
            e.Handled = true;
        }

        private void OnMinimizeClick(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void OnMaximizeRestoreClick(object sender, RoutedEventArgs e)
        {
            // Any state other than Maximized goes to Maximized, including Minimized.
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void UpdateMaximizeGlyph()
        {
            bool maximized = WindowState == WindowState.Maximized;
            MaximizeButton.Content = maximized ? RestoreGlyph : MaximizeGlyph;
            MaximizeButton.ToolTip = maximized ? "Restore" : "Maximize";
        }

        private void OnWebsiteClick(object sender, RoutedEventArgs e)
        {
            // Shell execution hands the address to the default browser. Any failure is ignored.
            try { Process.Start(new ProcessStartInfo("https://valvalor.net") { UseShellExecute = true }); }
            catch { }
        }

        /// <summary>
        /// These values are cast to int and passed straight to DwmSetWindowAttribute, so they must
        /// match the native enumerations.
        /// </summary>
        private enum DwmWindowAttribute
        {
            WindowCornerPreference = 33,
        }

        private enum DwmWindowCornerPreference
        {
            Default = 0,
            DoNotRound = 1,
            Round = 2,
            RoundSmall = 3,
        }
    }
}
