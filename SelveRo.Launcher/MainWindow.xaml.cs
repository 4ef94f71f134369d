/*
 * Hosts the launcher's main window. The window is shown in the taskbar when started with
 * -showwindow or in independent mode, and it minimizes itself once loaded. Before closing it asks
 * the user to confirm, unless the application controller already reports a shutdown.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Navigation;
using SelveRo.Launcher.Controllers;
using SelveRo.Launcher.Localization;

namespace SelveRo.Launcher
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            var startArgs = Environment.GetCommandLineArgs();

            // Contains does an exact, case-sensitive match against each argument, so a differently
            // cased or prefixed flag leaves visibility as the XAML declares it.
            if (startArgs.Contains("-showwindow") || ApplicationController.Instance.IsIndependentMode)
            {
                this.ShowInTaskbar = true;
                this.Visibility = System.Windows.Visibility.Visible;
            }

            Loaded += MainWindow_Loaded;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // This runs when Loaded fires in either case, so even a window shown in the taskbar
            // starts minimized.
            this.WindowState = System.Windows.WindowState.Minimized;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
         
            // During a controller-driven shutdown the prompt is skipped and the close proceeds.
            if (ApplicationController.Instance.IsShutdown)
                return;

            var confirm = MessageBox.Show(this, "Are you sure you want to close FX LITE for MetaTrader?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Only an explicit No cancels the close; Yes lets it go ahead.
            e.Cancel = confirm == MessageBoxResult.No;         
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
        }


        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
            // Marking the event handled keeps the hyperlink from navigating inside the window; the
            // URI is opened as a separate process instead.
            e.Handled = true;
        }

        private void buttonClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
