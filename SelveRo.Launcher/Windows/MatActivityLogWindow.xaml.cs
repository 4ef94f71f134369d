/*
 * Shows a date-ranged activity log in a grid. On first load and on each button click, it checks
 * both date pickers and fetches log items on a thread-pool thread through the application
 * controller, sorted by descending Id. It then returns to the UI dispatcher to clear the busy
 * state and either show the error or bind the results. Selected rows can be copied to the
 * clipboard.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

using SelveRo.Launcher.Controllers;

namespace SelveRo.Launcher.Windows {
    /// <summary>
    /// Interaction logic for MatActivityLogWindow.xaml
    /// </summary>
    public partial class MatActivityLogWindow : Window {
        /// <summary>
        /// Holds the last successful result; a failed request leaves it and the grid's rows
        /// unchanged.
        /// </summary>
        private TradePlatformAdapter.Objects.LogItemInfo[] _logItems;

        public MatActivityLogWindow() {
            InitializeComponent();

            // Default to the present date.
            datePickerFrom.SelectedDate = DateTime.Today;
            datePickerTo.SelectedDate = DateTime.Today;

            this.Loaded += MatActivityLogWindow_Loaded;
        }

        private void MatActivityLogWindow_Loaded(object sender, RoutedEventArgs e) {
            // Unsubscribing makes the initial request run once, even if Loaded fires again.
            this.Loaded -= MatActivityLogWindow_Loaded;

            // On window loaded occurrence, request the log items.
            RequestLogItems();
        }

        private void menuItemCopy_Click(object sender, RoutedEventArgs e) {
            if (datagridLogItems.SelectedItems.Count > 0) {
                var sb = new StringBuilder();

                foreach (TradePlatformAdapter.Objects.LogItemInfo logItem in datagridLogItems.SelectedItems) {
                    // Each selected row becomes its time, a tab and its message, followed by a
                    // line break.
                    sb.AppendFormat("{0}\t{1}", logItem.Time, logItem.Message);
                    sb.AppendLine();
                }

                Clipboard.SetText(sb.ToString(), TextDataFormat.UnicodeText);
            }
        }

        private void buttonRequestLog_Click(object sender, RoutedEventArgs e) {
            RequestLogItems();
        }

        private void RequestLogItems() {
            if (!datePickerFrom.SelectedDate.HasValue) {
                MessageBox.Show(this, "Please set the start date.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!datePickerTo.SelectedDate.HasValue) {
                MessageBox.Show(this, "Please set the end date.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DateTime fromTime = DateTime.SpecifyKind(datePickerFrom.SelectedDate.Value.Date, DateTimeKind.Unspecified);
            // The end is the exclusive midnight after the chosen day, so picking the 5th for both
            // gives 5th 00:00 to 6th 00:00, covering that whole day.
            DateTime toTime = DateTime.SpecifyKind(datePickerTo.SelectedDate.Value.Date.AddDays(1.0), DateTimeKind.Unspecified);

            busyIndicator.IsBusy = true;

            // Disable the button while the request is running.
            buttonRequestLog.IsEnabled = false;

            // The bounds are computed before queuing, so the worker never reads the pickers off
            // the UI thread.
            ThreadPool.QueueUserWorkItem(wi => {
                string errorMessage = null;
                TradePlatformAdapter.Objects.LogItemInfo[] result = null;

                try {
                    result = ApplicationController.Instance.GetMatActivityLog(fromTime, toTime).OrderByDescending(it => it.Id).ToArray();
                }
                catch (System.ServiceModel.FaultException<TradePlatformAdapter.Objects.ServiceFaultInfo> ex) {
                    errorMessage = ex.Detail.Message;
                }
                catch (Exception ex) {
                    errorMessage = ex.Message;
                }

                // Controls may only be touched on the dispatcher thread, and Invoke blocks the
                // worker until this update runs.
                Application.Current.Dispatcher.Invoke(new Action(() => {
                    busyIndicator.IsBusy = false;
                    buttonRequestLog.IsEnabled = true;

                    if (errorMessage != null) {
                        MessageBox.Show(this, errorMessage, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    else {
                        _logItems = result;
                        datagridLogItems.ItemsSource = _logItems;
                    }
                }));
            });
        }
    }
}
