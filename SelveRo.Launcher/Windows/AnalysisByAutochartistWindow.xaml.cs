/*
 * Lists Autochartist analytics in a data grid. They are fetched from ApplicationController on a
 * pool thread when Show(symbol) is called and then every minute by a UI timer. The grid is bound
 * to a view over a list that each fetch refills on the UI thread. The view's filter shows only the
 * current symbol unless the show-all toggle is checked, and SetSymbol and the toggle re-filter
 * without fetching. Show(symbol) must run before SetSymbol or the toggle handler, since it creates
 * the list and view they refresh.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Documents;
using TradePlatformAdapter.Objects;
using SelveRo.Launcher.Model;
using SelveRo.Launcher.Controllers;

namespace SelveRo.Launcher.Windows
{
    /// <summary>
    /// Interaction logic for AnalysisByAutochartistWindow.xaml
    /// </summary>
    public partial class AnalysisByAutochartistWindow : Window
    {
        // Fields

        string _symbol;
        ListCollectionView _analyticsView;
        List<AutochartistAnalyticsModel> _analyticsItems;
        DispatcherTimer _refreshTimerUI;

        // Ctors

        public AnalysisByAutochartistWindow()
        {
            InitializeComponent();

            _refreshTimerUI = new DispatcherTimer();
            _refreshTimerUI.Tick += RefreshUI_Tick;
            // Enabled from construction with a one-minute interval; OnClosed stops it, and closing
            // through buttonClose also reaches OnClosed.
            _refreshTimerUI.Interval = new TimeSpan(0, 1, 0);
            _refreshTimerUI.IsEnabled = true;
        }

        // Implementation

        public void Show(string symbol)
        {
            _symbol = symbol;

            // Each call builds a new list and view, replacing what the grid showed before.
            _analyticsItems = new List<AutochartistAnalyticsModel>();

            _analyticsView = new ListCollectionView(_analyticsItems);
            _analyticsView.Filter = FilterAnalytics;

            datagridAnalytics.ItemsSource = _analyticsView;

            RefreshAnalytics();

            // Calls the base parameterless Show, with the first fetch already queued and the
            // loading text visible.
            Show();
        }

        public void SetSymbol(string symbol)
        {
            _symbol = symbol;
            _analyticsView.Refresh();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            _refreshTimerUI.Stop();
        }

        void RefreshUI_Tick(object sender, EventArgs e)
        {
            RefreshAnalytics();
        }

        void RefreshAnalytics()
        {
            textblockAnalyticsWait.Text = Localization.Strings.MSG_LoadingData;
            textblockAnalyticsWait.Visibility = Visibility.Visible;

            // The fetch runs on a pool thread so the UI stays responsive; a failure replaces the
            // wait text with its message.
            ThreadPool.QueueUserWorkItem((object wi) => 
                { 
                    try 
                    { 
                        AutochartistAnalyticsInfo[] analytics = ApplicationController.Instance.GetAllAutochartistAnalytics();

                        // Invoke runs the update synchronously on the UI thread, because the list
                        // backs the view bound to the grid; the list is cleared and refilled in
                        // place, sorted by TimeAgo ascending.
                        this.Dispatcher.Invoke((Action)delegate() 
                        {
                            _analyticsItems.Clear();

                            if (analytics.Length > 0)
                            {
                                textblockAnalyticsWait.Visibility = Visibility.Hidden;

                                _analyticsItems.AddRange(
                                    from ai in analytics
                                    orderby ai.TimeAgo
                                    select new AutochartistAnalyticsModel(ai)
                                    );
                            }
                            else
                            {
                                // With no results the wait text stays visible and now says no data
                                // is available, while the cleared list leaves the grid empty.
                                textblockAnalyticsWait.Text = Localization.Strings.MSG_NoDataAvailable;
                            }

                            _analyticsView.Refresh();
                        });
                    }
                    catch(Exception ex)
                    { 
                        // On failure the list keeps its previous items and the wait text shows the
                        // exception message.
                        this.Dispatcher.BeginInvoke((Action)delegate()
                        {
                            textblockAnalyticsWait.Text = ex.Message;
                        });
                    }
                });
        }

        bool FilterAnalytics(object item)
        {
            var info = (AutochartistAnalyticsModel)item;

            // IsChecked is a nullable bool, so only an explicit true shows every item; otherwise
            // symbols must match exactly, case included.
            if (buttonShowAllAnalysis.IsChecked == true)
                return true;

            return info.Symbol == _symbol;
        }

        // Event Handlers

        void datagridAnalytics_ImageHelp_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DependencyObject dep = (DependencyObject)e.OriginalSource;

            // Walks up the visual tree from the clicked element to its row; if no row is found
            // nothing changes, otherwise that row's details are toggled.
            while ((dep != null) && !(dep is DataGridRow))
            {
                dep = VisualTreeHelper.GetParent(dep);
            }

            if (dep is DataGridRow)
            {
                var detailsVisibility = (dep as DataGridRow).DetailsVisibility;
                (dep as DataGridRow).DetailsVisibility = detailsVisibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        void buttonShowAllAnalysis_Click(object sender, RoutedEventArgs e)
        {
            // Re-runs FilterAnalytics so the toggle's new state applies to the items already
            // loaded.
            _analyticsView.Refresh();
        }

        void buttonClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

    }
}
