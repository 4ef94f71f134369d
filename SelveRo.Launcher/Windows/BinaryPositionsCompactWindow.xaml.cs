/*
 * Shows one account's binary option trades in a compact window with two grids: open positions with
 * pending orders, and closed history for a chosen period. Show sets the title and subscribes to
 * price ticks; when connected it also starts time sync and the first loads. OnClosed stops the
 * timer and unsubscribes. A 500 ms dispatcher timer reloads open trades every 5 seconds, updates
 * each trade's status, and closes the window a few seconds after a disconnect message. Server data
 * is fetched on worker tasks, and the collections and text blocks are changed after each await
 * returns to the UI thread; when a reload finds a trade gone, history is reloaded too.
 */
namespace SelveRo.Launcher.Windows
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Data;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Threading;
    using SelveRo.Launcher.Controllers;
    using SelveRo.Launcher.Localization;

    /// <summary>
    /// Interaction logic for BinaryPositionsCompactWindow.xaml
    /// </summary>
    public partial class BinaryPositionsCompactWindow : Window
    {
        /// <summary>
        /// Trade id to select in the open grid once a reload finds it; 0 means nothing is waiting
        /// to be selected.
        /// </summary>
        private ulong _positionId;
        /// <summary>
        /// Server clock offset in whole seconds, set by InitializeTimeSync on a worker task; it
        /// stays 0 if that call fails.
        /// </summary>
        private int _serverTimeDiff;
        private ObservableCollection<Model.BinaryTradeModel> _openedPositions;      // Opened trades
        private ListCollectionView _openedPositionsView;                            // Opened trades
        private ObservableCollection<Model.BinaryTradeModel> _closedPositions;     // Closed trades
        private ListCollectionView _closedPositionsView;                            // Closed trades
        /// <summary>
        /// The tick counts from this moment toward closing the window; DateTime.MaxValue means no
        /// close is scheduled, since Now minus MaxValue is negative.
        /// </summary>
        private DateTime _lastStatusChangeTime;
        /// <summary>
        /// Starts at MinValue so the first timer tick always reloads the open trades.
        /// </summary>
        private DateTime _lastOpenedPositionsRefreshTime;
        private DispatcherTimer _refreshTimerUI;
        private Brush _brushUp;

        public BinaryPositionsCompactWindow()
        {
            InitializeComponent();

            _lastStatusChangeTime = DateTime.MaxValue;
            _lastOpenedPositionsRefreshTime = DateTime.MinValue;

            _openedPositions = new ObservableCollection<Model.BinaryTradeModel>();
            _openedPositionsView = new ListCollectionView(_openedPositions);
            // IsPending ascending puts false before true, so filled positions come before pending
            // orders, each group newest TradeId first.
            _openedPositionsView.SortDescriptions.Add(new SortDescription("IsPending", ListSortDirection.Ascending));
            _openedPositionsView.SortDescriptions.Add(new SortDescription("TradeId", ListSortDirection.Descending));
            datagridPositions.ItemsSource = _openedPositionsView;

            _closedPositions = new ObservableCollection<Model.BinaryTradeModel>();
            _closedPositionsView = new ListCollectionView(_closedPositions);
            _closedPositionsView.SortDescriptions.Add(new SortDescription("TradeId", ListSortDirection.Descending));
            datagridHistoryPositions.ItemsSource = _closedPositionsView;

            _refreshTimerUI = new DispatcherTimer();
            _refreshTimerUI.Tick += new EventHandler(RefreshUI_Tick);
            _refreshTimerUI.Interval = TimeSpan.FromMilliseconds(500);
            // Enabled here, so ticks start before Show is called; RefreshUI_Tick handles both the
            // connected and the disconnected case.
            _refreshTimerUI.IsEnabled = true;

            if (BrandingController.BrandName == "EltaLix")
            {
                _brushUp = new SolidColorBrush(Color.FromRgb(109, 169, 15));
            }
            else
            {
                _brushUp = Brushes.Green;
            }

            // Default check mark; when connected, Show replaces it with the configured period
            // through SetHistoryPeriod.
            menuItemHistoryD1.IsChecked = true;
        }

        public void Show(ulong account, ulong positionId)
        {
            this.Title = string.Format("{0}: {1}", account, Strings.WINDOW_BinaryOptionTrading);

            // Kept until RefreshOpenedPositions finds this trade and selects it.
            _positionId = positionId;

            if (ApplicationController.Instance.ConnectionStatus == ServerConnectionStatus.Connected)
            {
                InitializeTimeSync();

                RefreshOpenedPositions();
                SetHistoryPeriod(ConfigurationController.Instance.HistoryPeriod);
            }
            else
            {
                textblockStatus.Text = Strings.MSG_ServerDisconnected;
                // Schedules the close: a tick closes the window once more than 2 seconds have
                // passed after this time, so about 4 seconds after the message appears.
                _lastStatusChangeTime = DateTime.Now.AddSeconds(2);
            }

            // Subscribed whether or not the connection is up. OnClosed can remove it with a new
            // delegate because delegates to the same method and target compare equal.
            ApplicationController.Instance.TickReceived += new EventHandler<TickEventArgs>(ApplicationController_TickReceived);

            // Resolves to the parameterless Window.Show, not to this overload.
            this.Show();
        }

        /// <summary>
        /// Lets a caller point the window at another trade; the id is selected when the reload
        /// finds it.
        /// </summary>
        public void RefreshOpenedPositions(ulong currentPositionId)
        {
            _positionId = currentPositionId;

            RefreshOpenedPositions();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            _refreshTimerUI.Stop();

            // Dropping the subscription keeps the controller from calling into the closed window
            // and from holding a reference to it through the delegate.
            ApplicationController.Instance.TickReceived -= new EventHandler<TickEventArgs>(ApplicationController_TickReceived);
        }

        private void RefreshUI_Tick(object sender, EventArgs e)
        {
            DateTime currentTime = DateTime.Now;

            TimeSpan time = currentTime - _lastStatusChangeTime;
            // MaxValue is restored before Close, so later ticks do not call Close again.
            if (time.TotalSeconds > 2)
            {
                _lastStatusChangeTime = DateTime.MaxValue;
                this.Close();
            }

            // Example: with the last reload at 10:00:00, a tick at 10:00:05.0 does nothing,
            // because exactly 5 is not more than 5, and one at 10:00:05.5 reloads.
            if ((currentTime - _lastOpenedPositionsRefreshTime).TotalSeconds > 5)
            {
                _lastOpenedPositionsRefreshTime = currentTime;
                RefreshOpenedPositions();
            }

            // Between the 5-second server reloads, each open trade recomputes its status from
            // local time on every tick.
            foreach (Model.BinaryTradeModel p in _openedPositions)
            {
                p.UpdateStatus(currentTime);
            }
        }

        private void InitializeTimeSync()
        {
            Task.Run(() =>
            {
                try
                {
                    var utcBeforeReq = DateTime.UtcNow;
                    var serverInfo = ApplicationController.Instance.GetServerInfo();
                    var utcAfterReq = DateTime.UtcNow;

                    // Half the round-trip time of the GetServerInfo call is taken as the one-way
                    // delay. For example, a 400 ms round trip gives 200 ms, which is added to the
                    // offset below, since the server clock moved on while the reply travelled.
                    var latency = TimeSpan.FromTicks((utcAfterReq - utcBeforeReq).Ticks / 2);
                    // Converts server local time to UTC by removing TimeZone hours, then subtracts
                    // local UTC. Example: server 12:00:10 at TimeZone 2 is 10:00:10 UTC; against a
                    // local 10:00:05 the shift is 5 s; with 0.2 s latency, 5.2 rounds to 5, and
                    // the next line makes it 6.
                    var shift = serverInfo.Time.AddHours(-serverInfo.TimeZone) - utcAfterReq;

                    // Math.Round uses banker's rounding here, so 2.5 becomes 2 and 3.5 becomes 4.
                    _serverTimeDiff = (int)Math.Round((shift.TotalSeconds + latency.TotalSeconds));
                    _serverTimeDiff += 1;   // Adds 1 seconds to be safer
                }
                catch (Exception) { }
            });
        }

        /// <summary>
        /// Only open trades with the tick's symbol and time left get the new price; expired trades
        /// keep their last price.
        /// </summary>
        private void ApplicationController_TickReceived(object sender, TickEventArgs e)
        {
            bool hasSymbol = false;

            foreach (Model.BinaryTradeModel p in _openedPositions)
            {
                if (p.Symbol == e.Symbol && p.SecondsToLive > 0)
                {
                    p.UpdateCurrentPrice(e.Bid, e.Ask);
                    hasSymbol = true;
                }
            }

            if (hasSymbol)
            {
                // Pending orders are left out of the profit total. Profit is nullable, and a null
                // value counts as zero.
                this.textblockTotalOpenProfit.Text = _openedPositions.Where(p => !p.IsPending).Sum(p => p.Profit.GetValueOrDefault()).ToString("F2");
            }
        }

        private void buttonClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Reconciles the open grid with the server's positions and pending orders. Any failure is
        /// swallowed by the catch, and the grid keeps its last state.
        /// </summary>
        private async void RefreshOpenedPositions()
        {
            try
            {
                TradePlatformAdapter.Objects.BinaryPositionInfo[] positions = null;
                TradePlatformAdapter.Objects.BinaryPendingOrderInfo[] pendingOrders = null;

                // Both lists are fetched off the UI thread; the collection is changed only after
                // the await returns.
                await Task.Run(() =>
                {
                    positions = ApplicationController.Instance.GetBinaryOpenedPositions();
                    pendingOrders = ApplicationController.Instance.GetBinaryOpenedPendingOrders();
                });
				// Skips the update if the window closed meanwhile or either fetch returned null,
				// so a partial answer never empties the grid.
				if (IsLoaded && positions != null && pendingOrders != null)
                {
                    bool hasClosedPosition = false;

                    foreach (TradePlatformAdapter.Objects.BinaryPositionInfo position in positions)
                    {
                        // Positions are matched by MTPositionId. A pending entry with the same id
                        // is replaced by a position model, so an order that became a trade is
                        // swapped for the new model.
                        Model.BinaryTradeModel existing = _openedPositions.FirstOrDefault(p => p.TradeId == position.MTPositionId);

                        if (existing == null)
                        {
                            _openedPositions.Add(new Model.BinaryTradeModel(position, ApplicationController.Instance.GetSymbolInfo(position.Symbol)));
                        }
                        else if (existing.IsPending)
                        {
                            _openedPositions.Remove(existing);
                            _openedPositions.Add(new Model.BinaryTradeModel(position, ApplicationController.Instance.GetSymbolInfo(position.Symbol)));
                        }
                    }

                    foreach (TradePlatformAdapter.Objects.BinaryPendingOrderInfo pendingOrder in pendingOrders)
                    {
                        // Pending orders are only added, never replaced, so an entry already
                        // present for this id keeps its model.
                        Model.BinaryTradeModel existing = _openedPositions.FirstOrDefault(p => p.TradeId == pendingOrder.MTOrderId);

                        if (existing == null)
                        {
                            _openedPositions.Add(new Model.BinaryTradeModel(pendingOrder, ApplicationController.Instance.GetSymbolInfo(pendingOrder.Symbol)));
                        }
                    }

                    // Iterates a copy because removing from the ObservableCollection while
                    // enumerating it would throw. Any entry missing from both server lists counts
                    // as closed.
                    foreach (Model.BinaryTradeModel position in _openedPositions.ToArray())
                    {
                        TradePlatformAdapter.Objects.BinaryPositionInfo serverPosition = positions.FirstOrDefault(p => p.MTPositionId == position.TradeId);
                        TradePlatformAdapter.Objects.BinaryPendingOrderInfo serverPendingOrder = pendingOrders.FirstOrDefault(p => p.MTOrderId == position.TradeId);

                        if (serverPosition == null && serverPendingOrder == null)
                        {
                            _openedPositions.Remove(position);
                            hasClosedPosition = true;
                        }
                    }

                    this.textblockTotalOpenPositions.Text = _openedPositions.Count.ToString();
                    // The investment total includes pending orders.
                    this.textblockTotalInvestment.Text = _openedPositions.Sum(p => p.Volume).ToString("F2");

                    // Otherwise only the tick handler sets the profit text, so it would keep a
                    // stale total once no filled positions remain.
                    if (_openedPositions.Count(p => !p.IsPending) == 0)
                    {
                        this.textblockTotalOpenProfit.Text = "0.00";
                    }

                    // Selection happens once: _positionId is cleared after a hit. If the trade is
                    // not present yet, the next reload tries again.
                    if (_positionId != 0)
                    {
                        Model.BinaryTradeModel selected = _openedPositions.FirstOrDefault(p => p.TradeId == _positionId);

                        if (selected != null)
                        {
                            datagridPositions.SelectedValue = selected;
                            _positionId = 0;
                        }
                    }

                    // A trade that left the open list belongs in history, so the history grid is
                    // reloaded.
                    if (hasClosedPosition)
                    {
                        RefreshClosedPositions();
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Reloads history for the configured period, counted back from the server's current time,
        /// and rebuilds the grid from scratch.
        /// </summary>
        private async void RefreshClosedPositions()
        {
            try
            {
                TradePlatformAdapter.Objects.BinaryPositionInfo[] positions = null;

                await Task.Run(() =>
                {
                    TradePlatformAdapter.Objects.ServerInfo serverInfo = ApplicationController.Instance.GetServerInfo();

                    switch (ConfigurationController.Instance.HistoryPeriod)
                    {
                        case Model.HistoryPeriod.D1:
                            // Example: at server time 15:00, D1 covers 15:00 the day before up to
                            // now.
                            positions = ApplicationController.Instance.GetBinaryClosedPositions(serverInfo.Time.AddDays(-1), serverInfo.Time);
                            break;
                        case Model.HistoryPeriod.W1:
                            positions = ApplicationController.Instance.GetBinaryClosedPositions(serverInfo.Time.AddDays(-7), serverInfo.Time);
                            break;
                        case Model.HistoryPeriod.MN1:
                            positions = ApplicationController.Instance.GetBinaryClosedPositions(serverInfo.Time.AddMonths(-1), serverInfo.Time);
                            break;
                    }
                });

                // For a period outside the three cases positions stays null, and the grid and
                // totals are left as they were.
                if (IsLoaded && positions != null)
                {
                    _closedPositions.Clear();
                    foreach (TradePlatformAdapter.Objects.BinaryPositionInfo position in positions)
                    {
                        _closedPositions.Add(new Model.BinaryTradeModel(position, ApplicationController.Instance.GetSymbolInfo(position.Symbol)));
                    }

                    this.textblockTotalClosedPositions.Text = _closedPositions.Count.ToString();
                    this.textblockTotalClosedInvestment.Text = _closedPositions.Sum(p => p.Volume).ToString("F2");
                    // A null profit counts as zero.
                    this.textblockTotalClosedProfit.Text = _closedPositions.Sum(p => p.Profit ?? 0).ToString("F2");
                }
            }
            catch (Exception) { }
        }

        private void tradeItemRow_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Selects the row's trade first because menuItemDelete_Click acts on the grid selection;
        /// the menu opens only for pending orders.
        /// </summary>
        private void tradeItemRow_RightButtonDown(object sender, MouseButtonEventArgs e)
        {
            DataGridRow row = sender as DataGridRow;
            if (row != null)
            {
                Model.BinaryTradeModel tradeItem = row.Item as Model.BinaryTradeModel;
                if (tradeItem != null)
                {
                    datagridPositions.SelectedItem = tradeItem;

                    if (tradeItem.IsPending)
                    {
                        ContextMenu contextMenu = this.FindResource("contextMenuPosition") as ContextMenu;
                        contextMenu.PlacementTarget = row;
                        contextMenu.IsOpen = true;
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the selected pending order on the UI thread, then reloads. Errors are shown as a
        /// localized message, and only while the window is still open.
        /// </summary>
        private void menuItemDelete_Click(object sender, RoutedEventArgs e)
        {
            Model.BinaryTradeModel model = datagridPositions.SelectedValue as Model.BinaryTradeModel;

            if (model != null && model.IsPending)
            {
                try
                {
                    ApplicationController.Instance.DeleteBinaryPendingOrder(model.TradeId);
                    RefreshOpenedPositions();
                }
                catch (Exception ex)
                {
                    if (this.IsLoaded)
                    {
                        string message = ApplicationController.Instance.GetLocalizedMessage(ex.Message);
                        MessageBox.Show(message, Strings.WINDOW_BinaryOptionTrading, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        private void menuItemHistoryD1_Click(object sender, RoutedEventArgs e)
        {
            SetHistoryPeriod(Model.HistoryPeriod.D1);
        }

        private void menuItemHistoryW1_Click(object sender, RoutedEventArgs e)
        {
            SetHistoryPeriod(Model.HistoryPeriod.W1);
        }

        private void menuItemHistoryMN1_Click(object sender, RoutedEventArgs e)
        {
            SetHistoryPeriod(Model.HistoryPeriod.MN1);
        }

        /// <summary>
        /// Clears all three checks, marks the chosen one and pads the tab header with spaces. The
        /// period is stored before RefreshClosedPositions runs because that method reads it from
        /// configuration, not from this argument.
        /// </summary>
        private void SetHistoryPeriod(Model.HistoryPeriod historyPeriod)
        {
            menuItemHistoryD1.IsChecked = false;
            menuItemHistoryW1.IsChecked = false;
            menuItemHistoryMN1.IsChecked = false;

            switch (historyPeriod)
            {
                case Model.HistoryPeriod.D1:
                    tabitemHistory.Header = "     " + Strings.GEN_History + ", " + Strings.GEN_D1 + "     ";
                    menuItemHistoryD1.IsChecked = true;
                    break;
                case Model.HistoryPeriod.W1:
                    tabitemHistory.Header = "     " + Strings.GEN_History + ", " + Strings.GEN_W1 + "     ";
                    menuItemHistoryW1.IsChecked = true;
                    break;
                case Model.HistoryPeriod.MN1:
                    tabitemHistory.Header = "     " + Strings.GEN_History + ", " + Strings.GEN_MN1 + "     ";
                    menuItemHistoryMN1.IsChecked = true;
                    break;
            }

            ConfigurationController.Instance.HistoryPeriod = historyPeriod;

            RefreshClosedPositions();
        }
    }
}
