/*
 * Runs a compact WPF window for binary option trading that works in two modes: an open-position
 * form (asset, expiration, investment, game type, market or pending order) and a view of one
 * position or order chosen by id. Each Show overload fills in the symbol info, starts a server
 * time sync when connected, and subscribes to ticks; OnClosed stops the timer and unsubscribes. A
 * 500 ms dispatcher timer closes the window a few seconds after a disconnect message, refreshes
 * expirations near the start of each server minute, and updates or finalises the tracked trade.
 * Server calls run through Task.Run, and each continuation checks IsLoaded before it touches
 * controls, because the window may have closed while the call ran.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using TradePlatformAdapter.Objects;
using SelveRo.Launcher.Controllers;
using SelveRo.Launcher.Localization;
using SelveRo.Launcher.Model;
using HorizontalLine = FxLite.Terminal.Controls.TickChart.HorizontalLine;
using HorizontalLineValueDrawStyle = FxLite.Terminal.Controls.TickChart.HorizontalLineValueDrawStyle;
using HorizontalLineHeaderDrawStyle = FxLite.Terminal.Controls.TickChart.HorizontalLineHeaderDrawStyle;
using System.Windows.Media;

namespace SelveRo.Launcher.Windows
{
    /// <summary>
    /// Interaction logic for BinaryPositionCompactWindow.xaml
    /// </summary>
    public partial class BinaryPositionCompactWindow : Window
    {
        #region Variables

        /// <summary>
        /// Id of the position or order being viewed. Zero means open-position mode, and
        /// RefreshUI_Tick refreshes expirations only in that mode and only while no trade model is
        /// tracked.
        /// </summary>
        private ulong _positionId;
        /// <summary>
        /// Format string for prices, "F" plus the symbol precision, so a precision of 5 gives "F5".
        /// It is rebuilt whenever the symbol changes and is applied to the execution price control.
        /// </summary>
        private string _priceFormat;

        /// <summary>
        /// Latest bid for the selected symbol, written by the tick handler. It seeds a blank
        /// execution price and is the reference for the minimum pending-order distance.
        /// </summary>
        private double _currentPrice;
        private SymbolInfo _symbolInfo;
        private BinaryTradeModel _tradeModel;
        /// <summary>
        /// Models bound to the expiration combo. RefreshExpirations updates this same instance in
        /// place, so the binding and the current selection survive each refresh.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<BinaryExpirationModel> _binaryExpirations;
        /// <summary>
        /// Range expirations. RefreshExpirations fetches them only while this field is not null.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<BinaryExpirationModel> _rangeExpirations;

        /// <summary>
        /// Whole seconds added to local time to approximate server time. It stays 0 if the sync
        /// fails or has not finished yet.
        /// </summary>
        private int _serverTimeDiff;
        /// <summary>
        /// Reference time for the disconnect auto-close. MaxValue makes the elapsed time negative,
        /// so the window stays open.
        /// </summary>
        private DateTime _lastStatusChangeTime;
        /// <summary>
        /// Time of the last expiration refresh. MinValue lets the first eligible tick refresh at
        /// once.
        /// </summary>
        private DateTime _lastExpirationsRefreshTime;
        /// <summary>
        /// Restarted every 5 s by the timer. Nothing shown reads it.
        /// </summary>
        private DateTime _lastOpenedPositionsRefreshTime;
        private DispatcherTimer _refreshTimerUI;
        /// <summary>
        /// Brush for the up button, the payout texts and WIN amounts. One brand name gets a custom
        /// green; all others use plain green.
        /// </summary>
        private Brush _brushUp;

        #endregion

        #region Constructors

        public BinaryPositionCompactWindow()
        {
            // Controls must exist before the code below sets their visibility, colours and
            // sources.
            InitializeComponent();

            _positionId = 0;
            _priceFormat = "F5";

            _lastStatusChangeTime = DateTime.MaxValue;
            _lastExpirationsRefreshTime = DateTime.MinValue;
            _lastOpenedPositionsRefreshTime = DateTime.MinValue;

            // This timer drives every periodic action of the window. It is created enabled, so it
            // ticks from construction until OnClosed stops it.
            _refreshTimerUI = new DispatcherTimer();
            _refreshTimerUI.Tick += RefreshUI_Tick;
            _refreshTimerUI.Interval = new TimeSpan(0, 0, 0, 0, 500);
            _refreshTimerUI.IsEnabled = true;

            comboboxBinaryGameType.Visibility = Visibility.Hidden;
            buttonClosePosition.Visibility = Visibility.Hidden;

            // Trade buttons stay disabled until expirations load or a valid investment is typed,
            // so no order can be sent without an expiration.
            EnableTradeButton(buttonUp, false);
            EnableTradeButton(buttonDown, false);

            if (BrandingController.BrandName == "EltaLix")
                _brushUp = new SolidColorBrush(Color.FromRgb(109, 169, 015));
            else
                _brushUp = Brushes.Green;
            buttonUp.Background = _brushUp;

            textblockPayoutPercentOpen.Foreground = _brushUp;
            textblockPayoutValue.Foreground = _brushUp;

            // Index 0 is the market entry and index 1 the pending entry. The order type handler
            // and OpenPosition both depend on this order.
            comboboxOrderType.ItemsSource = new string[] { Strings.GEN_Market, Strings.GEN_Pending };
            comboboxOrderType.SelectedIndex = 0;
            updownExecutionPrice.IsEnabled = false;
        }

        /// <summary>
        /// Opens the window in open-position mode. A null symbol leaves _symbolInfo unset, so
        /// InitializeBinarySymbols selects the first listed asset.
        /// </summary>
        public void Show(int account, string symbol)
        {
            Title = string.Format("{0}: {1}", account, Strings.WINDOW_BinaryOptionTrading);

            // Without known symbol info a fallback is built. JPY pairs get precision 3, so
            // Multiply is 1000 and PointSize 0.001; other symbols get 5, so Multiply is 100000 and
            // PointSize 0.00001.
            if (symbol != null)
            {
                _symbolInfo = ApplicationController.Instance.GetSymbolInfo(symbol);
                if (_symbolInfo == null)
                {
                    _symbolInfo = new SymbolInfo() { Symbol = symbol };
                    _symbolInfo.Precision = symbol.Contains("JPY") ? 3 : 5;
                    _symbolInfo.Multiply = Math.Pow(10, _symbolInfo.Precision);
                    _symbolInfo.PointSize = Math.Round(1 / _symbolInfo.Multiply, _symbolInfo.Precision);
                }
            }

            // Symbols and the time offset are loaded only while connected. Otherwise the status is
            // shown and the timer closes the window: a message at 10:00:00 sets 10:00:02, and the
            // close comes on the first tick after 10:00:04.
            if (ApplicationController.Instance.ConnectionStatus == ServerConnectionStatus.Connected)
            {
                InitializeBinarySymbols();
                InitializeTimeSync();
            }
            else
            {
                textblockStatus.Text = Strings.MSG_ServerDisconnected;
                _lastStatusChangeTime = DateTime.Now.AddSeconds(2);
            }

            // The subscription is removed in OnClosed. Without that, the controller would keep
            // this window alive.
            ApplicationController.Instance.TickReceived += ApplicationController_TickReceived;

            base.Show();
        }


        /// <summary>
        /// Opens the window straight in view mode for an existing position or order id. Unlike the
        /// other overload, it loads no asset list, so the open-position form is filled only after
        /// SwitchToOpenPosition.
        /// </summary>
        public void Show(ulong account, string symbol, ulong positionId)
        {
            Title = string.Format("{0}: {1}", account, Strings.WINDOW_BinaryOptionTrading);

            _symbolInfo = ApplicationController.Instance.GetSymbolInfo(symbol);
            if (_symbolInfo == null)
            {
                _symbolInfo = new SymbolInfo() { Symbol = symbol };
                _symbolInfo.Precision = symbol.Contains("JPY") ? 3 : 5;
                _symbolInfo.Multiply = Math.Pow(10, _symbolInfo.Precision);
                _symbolInfo.PointSize = Math.Round(1 / _symbolInfo.Multiply, _symbolInfo.Precision);
            }
            // The precision is known here, so the price format is set at once rather than waiting
            // for an asset selection.
            _priceFormat = "F" + _symbolInfo.Precision;

            // This hides both open-position grids, so the tick handler ignores ticks until the
            // form is shown again.
            SwitchToViewPosition(positionId);

            if (ApplicationController.Instance.ConnectionStatus == ServerConnectionStatus.Connected)
            {
                InitializeTimeSync();
            }
            else
            {
                textblockStatus.Text = Strings.MSG_ServerDisconnected;
                _lastStatusChangeTime = DateTime.Now.AddSeconds(2);
            }

            ApplicationController.Instance.TickReceived += ApplicationController_TickReceived;

            base.Show();
        }

        /// <summary>
        /// Stops the timer and detaches from the controller's tick event, so no periodic work or
        /// tick updates reach a closed window.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            _refreshTimerUI.Stop();

            ApplicationController.Instance.TickReceived -= ApplicationController_TickReceived;
        }

        /// <summary>
        /// Each 500 ms tick handles the delayed close after a disconnect, the expiration refresh in
        /// open mode, and the close-button state or final settlement of the tracked trade.
        /// </summary>
        private void RefreshUI_Tick(object sender, EventArgs e)
        {
            var tnow = DateTime.Now;

            // Resetting to MaxValue before Close keeps a later tick from calling Close a second
            // time.
            if ((tnow - _lastStatusChangeTime).TotalSeconds > 2)
            {
                _lastStatusChangeTime = DateTime.MaxValue;
                Close();
            }

            if ((tnow - _lastOpenedPositionsRefreshTime).TotalSeconds > 5)
            {
                _lastOpenedPositionsRefreshTime = tnow;
            }

            // Expirations are refreshed only while the form is in use: no viewed position and no
            // tracked trade.
            if (_positionId == 0 && _tradeModel == null)
            {
                // Server time is approximated as local time plus the synced offset. Only its
                // second-of-minute is used.
                int seconds = (tnow.AddSeconds(_serverTimeDiff)).Second;

                // Refreshing within seconds 1 to 8 of the server minute, with more than 5 s
                // between refreshes, allows at most two refreshes in that window. For example, a
                // refresh at second 1 allows the next at about second 6.5, and a third would need
                // more than 10 s.
                if (seconds > 0 && seconds < 9)
                {
                    if ((tnow - _lastExpirationsRefreshTime).TotalSeconds > 5)
                    {
                        _lastExpirationsRefreshTime = tnow;
                        RefreshExpirations();
                    }
                }
            }

            // While a trade is tracked, the close button and the win/loss preview are recomputed
            // on every tick.
            if (_tradeModel != null)
            {
                UpdateCloseNowButtonContent();

                // Once the trade's remaining time reaches 0, settlement starts.
                // InitializeClosedPosition clears _tradeModel first, so later ticks do not start
                // it again.
                if (_tradeModel.SecondsToLive == 0)
                {
                    InitializeClosedPosition(_tradeModel);
                }
            }
        }

        #endregion

        #region Private members

        /// <summary>
        /// Fills the asset combo with the binary symbols that also have local symbol info.
        /// Selecting an entry raises comboboxAsset_SelectionChanged, which loads expirations,
        /// investments and game types.
        /// </summary>
        private async void InitializeBinarySymbols()
        {
            try
            {
                SymbolInfo[] symbols = null;

                // The server call runs off the UI thread. The await returns here on the
                // dispatcher, so the control updates below are safe.
                await Task.Run(() => symbols = ApplicationController.Instance.GetBinarySymbols());

                if (!IsLoaded)
                    return;

                // Symbols with no local info are dropped. A null result from the server makes
                // Where throw, and control passes to the fallback in the catch.
                string[] symbolNames = symbols.Where(s => ApplicationController.Instance.GetSymbolInfo(s.Symbol) != null).Select(s => s.Symbol).ToArray();

                comboboxAsset.ItemsSource = symbolNames;

                // The preselected symbol is matched by name. If it is not in the filtered list,
                // nothing is selected and no dependent data loads.
                if (_symbolInfo != null)
                {
                    for (int i = 0; i < symbolNames.Length; ++i)
                    {
                        if (symbolNames[i] == _symbolInfo.Symbol)
                        {
                            comboboxAsset.SelectedIndex = i;
                            break;
                        }
                    }
                }
                else
                {
                    comboboxAsset.SelectedIndex = 0;
                }
            }
            catch (Exception)
            {
                if (!IsLoaded)
                    return;

                // The fallback offers only the symbol passed to Show, so the window can still
                // trade it with its default precision.
                if (_symbolInfo != null)
                {
                    comboboxAsset.Items.Add(_symbolInfo.Symbol);
                    comboboxAsset.SelectedIndex = 0;
                }
            }
        }

        /// <summary>
        /// Loads the expirations for the current symbol into a fresh collection, enables trading,
        /// and restores the period last used for this symbol if the server still offers it.
        /// </summary>
        private async void InitializeExpirations()
        {
            try
            {
                // Starts as an empty array so that, if the lambda never assigns it, the Select
                // below produces an empty list instead of failing.
                var expirations = new TradePlatformAdapter.Objects.BinaryExpirationInfo[0];
                await Task.Run(() => expirations = ApplicationController.Instance.GetBinaryExpirations(_symbolInfo.Symbol));

                if (!IsLoaded)
                    return;

                _binaryExpirations = new System.Collections.ObjectModel.ObservableCollection<BinaryExpirationModel>(expirations.Select(exp => new BinaryExpirationModel(exp)));

                comboboxExpiration.ItemsSource = _binaryExpirations;
                // The first entry is selected as a default; the last used period, if any, replaces
                // it a few lines below.
                comboboxExpiration.SelectedIndex = 0;

                comboboxInvestment.IsEnabled = true;
                EnableTradeButton(buttonUp, true);
                EnableTradeButton(buttonDown, true);

                var boParams = ApplicationController.Instance.GetBoLastParams(_symbolInfo.Symbol);
                if (boParams != null)
                {
                    // The saved period is matched by seconds, because new model instances never
                    // compare equal to old ones.
                    var expirationModel = _binaryExpirations.FirstOrDefault(exp => exp.PeriodSeconds == boParams.Period);
                    if (expirationModel != null)
                    {
                        comboboxExpiration.SelectedItem = expirationModel;
                    }
                }
            }
            catch (Exception ex)
            {
                if (IsLoaded)
                {
                    var message = ApplicationController.Instance.GetLocalizedMessage(ex.Message);
                    MessageBox.Show(message, Strings.GEN_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Replaces the expiration list with range expirations and keeps the selected period if the
        /// new list has one with the same seconds. Errors are ignored and leave the combo empty.
        /// </summary>
        private async void InitializeRangeExpirations()
        {
            // The period is read before the combo is cleared, because clearing sets SelectedItem
            // to null.
            var prevSelectedPeriod = 0;
            if (comboboxExpiration.SelectedItem != null)
            {
                prevSelectedPeriod = (comboboxExpiration.SelectedItem as BinaryExpirationModel).PeriodSeconds;
            }

            comboboxExpiration.SelectedItem = null;
            comboboxExpiration.ItemsSource = null; // to cleanup reference to previous _binaryExpirations instance

            try
            {
                var expirations = new TradePlatformAdapter.Objects.BinaryRangeExpirationInfo[0];
                await Task.Run(() => expirations = ApplicationController.Instance.GetBinaryRangeExpirations(_symbolInfo.Symbol));

                if (!IsLoaded)
                    return;

                _rangeExpirations = new System.Collections.ObjectModel.ObservableCollection<BinaryExpirationModel>(expirations.Select(exp => new BinaryExpirationModel(exp)));

                comboboxExpiration.ItemsSource = _rangeExpirations;
                comboboxExpiration.SelectedIndex = 0;

                comboboxInvestment.IsEnabled = true;
                EnableTradeButton(buttonUp, true);
                EnableTradeButton(buttonDown, true);

                var expirationModel = _rangeExpirations.FirstOrDefault(exp => exp.PeriodSeconds == prevSelectedPeriod);
                if (expirationModel != null)
                {
                    comboboxExpiration.SelectedItem = expirationModel;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Merges fresh server expirations into the bound collections without replacing them.
        /// Models with a matching period are updated, models the server no longer lists are
        /// removed, and new periods go to the front. Example: models [60, 120] and server [30, 60,
        /// 300] give 60 updated, 120 removed, then 300 and 30 inserted, ending as [30, 300, 60].
        /// </summary>
        private async void RefreshExpirations()
        {
            // Nothing is bound before InitializeExpirations has run, so there is nothing to merge
            // into.
            if (_binaryExpirations == null)
                return;

            try
            {
                BinaryExpirationInfo[] binaryExpirations = null;
                BinaryRangeExpirationInfo[] rangeExpirations = null;
                await Task.Run(() =>
                {
                    binaryExpirations = ApplicationController.Instance.GetBinaryExpirations(_symbolInfo.Symbol);
                    if (_rangeExpirations != null)
                        rangeExpirations = ApplicationController.Instance.GetBinaryRangeExpirations(_symbolInfo.Symbol);
                });

                if (!IsLoaded)
                    return;

                if (binaryExpirations != null)
                {
                    var expirations = binaryExpirations.ToList();
                    // A snapshot is iterated because the loop removes items from the live
                    // collection.
                    var models = _binaryExpirations.ToArray();

                    foreach (var expirationModel in models)
                    {
                        var exp = expirations.FirstOrDefault(e => e.PeriodSeconds == expirationModel.PeriodSeconds);
                        if (exp == null)
                        {
                            _binaryExpirations.Remove(expirationModel);
                            // Removing the selected model clears the selection; index 0 restores
                            // one so a trade can still be placed.
                            if (comboboxExpiration.SelectedItem == null)
                            {
                                comboboxExpiration.SelectedIndex = 0;
                            }
                        }
                        else
                        {
                            expirationModel.Update(exp);
                            // Matched entries are taken out, so only periods the collection lacks
                            // remain for insertion below.
                            expirations.Remove(exp);
                        }
                    }

                    if (expirations.Count > 0)
                    {
                        // Reversing before repeated Insert(0) keeps the new entries in server
                        // order at the front.
                        expirations.Reverse();

                        foreach (var exp in expirations)
                        {
                            _binaryExpirations.Insert(0, new BinaryExpirationModel(exp));
                        }
                    }
                }

                if (rangeExpirations != null)
                {
                    var expirations = rangeExpirations.ToList();

                    var models = _rangeExpirations.ToArray();

                    foreach (var expirationModel in models)
                    {
                        var exp = expirations.FirstOrDefault(e => e.PeriodSeconds == expirationModel.PeriodSeconds);
                        if (exp == null)
                        {
                            _rangeExpirations.Remove(expirationModel);
                            if (comboboxExpiration.SelectedItem == null)
                            {
                                comboboxExpiration.SelectedIndex = 0;
                            }
                        }
                        else
                        {
                            expirationModel.Update(exp);
                            expirations.Remove(exp);
                        }
                    }

                    if (expirations.Count > 0)
                    {
                        expirations.Reverse();

                        foreach (var exp in expirations)
                        {
                            _rangeExpirations.Insert(0, new BinaryExpirationModel(exp));
                        }
                    }
                }

                // The handler is called directly to recompute the payout, since Update may have
                // changed the selected model's profit without raising a selection change.
                comboboxExpiration_SelectionChanged(null, null);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Binds the brand's predefined investment amounts and restores the amount last used for
        /// this symbol. Setting Text raises the text handler, which enables the trade buttons for a
        /// positive value.
        /// </summary>
        private void InitializeInvestment()
        {
            comboboxInvestment.ItemsSource = BrandingController.PredefinedInvestments;

            var boParams = ApplicationController.Instance.GetBoLastParams(_symbolInfo.Symbol);
            if (boParams != null)
            {
                comboboxInvestment.Text = boParams.Investment.ToString();
            }
        }

        /// <summary>
        /// Runs on the thread pool without being awaited, so _serverTimeDiff may still be 0 on the
        /// first timer ticks. Any failure keeps the previous offset.
        /// </summary>
        private void InitializeTimeSync()
        {
            Task.Run(() =>
            {
                try
                {
                    var utcBeforeReq = DateTime.UtcNow;
                    var serverInfo = ApplicationController.Instance.GetServerInfo();
                    var utcAfterReq = DateTime.UtcNow;

                    // the server clock went on for this time while its reply passed to this PC
                    var latency = TimeSpan.FromTicks((utcAfterReq - utcBeforeReq).Ticks / 2);

                    // Server local time minus its TimeZone hours gives server UTC, which is then
                    // compared with local UTC and advanced by the one-way latency. Example: a 400
                    // ms round trip gives 200 ms latency; server UTC 12:00:10 against local
                    // 12:00:05 gives 5 + 0.2 = 5.2, which rounds to a 5 s offset.
                    _serverTimeDiff = (int)Math.Round((serverInfo.Time.AddHours(-serverInfo.TimeZone) - utcAfterReq).TotalSeconds + latency.TotalSeconds);
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Lists the game types whose position types the symbol supports, selects the saved or
        /// first type, and shows the selector only when there is a real choice. The finally block
        /// re-enables the asset combo, which the selection handler disabled.
        /// </summary>
        private async void InitializeGameTypes()
        {
            try
            {
                BinaryPositionType[] positionTypes = null;

                await Task.Run(() => positionTypes = ApplicationController.Instance.GetBinaryPositionTypes(_symbolInfo.Symbol));

                if (!IsLoaded || positionTypes == null)
                    return;

                comboboxBinaryGameType.Items.Clear();

                // Each game type is offered only if the server lists its position type; only Up,
                // Big and Even are checked as markers for each pair.
                if (positionTypes.Contains(BinaryPositionType.Up))
                    comboboxBinaryGameType.Items.Add(BinaryGameType.UpDown);

                if (positionTypes.Contains(BinaryPositionType.Big))
                    comboboxBinaryGameType.Items.Add(BinaryGameType.BigSmall);

                if (positionTypes.Contains(BinaryPositionType.Even))
                    comboboxBinaryGameType.Items.Add(BinaryGameType.EvenOdd);

                if (comboboxBinaryGameType.Items.Count > 0)
                {
                    comboboxBinaryGameType.SelectedIndex = 0;

                    var boParams = ApplicationController.Instance.GetBoLastParams(_symbolInfo.Symbol);
                    if (boParams != null)
                    {
                        // The saved game type replaces the default only if it is among the listed
                        // items; otherwise the selection does not change.
                        comboboxBinaryGameType.SelectedItem = boParams.GameType;
                    }
                }

                if (comboboxBinaryGameType.Items.Count > 1)
                {
                    comboboxBinaryGameType.Visibility = Visibility.Visible;
                }
                else
                {
                    comboboxBinaryGameType.Visibility = Visibility.Hidden;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // This runs on success, on failure and on an early return, so the asset combo
                // cannot stay disabled while the window is open.
                if (IsLoaded)
                    comboboxAsset.IsEnabled = true;
            }
        }

        /// <summary>
        /// Stores the bid only in open-position mode and only for the current symbol. Ticks for
        /// other symbols, or arriving while a position is viewed, are ignored.
        /// </summary>
        private void ApplicationController_TickReceived(object sender, TickEventArgs e)
        {
            if (gridOpenPositionParams.Visibility == Visibility.Visible && _symbolInfo != null && _symbolInfo.Symbol == e.Symbol)
            {
                _currentPrice = e.Bid;
            }
        }

        /// <summary>
        /// Gray text marks a disabled trade button. The up button keeps its brand background either
        /// way.
        /// </summary>
        private void EnableTradeButton(System.Windows.Controls.Button button, bool enabled)
        {
            button.IsEnabled = enabled;
            button.Foreground = enabled ? Brushes.White : Brushes.Gray;
        }

        /// <summary>
        /// Without a selection (no types loaded yet, or the selector hidden) the default is UpDown,
        /// so the buttons act as Up and Down.
        /// </summary>
        private BinaryGameType GetCurrentBinaryGameType()
        {
            if (comboboxBinaryGameType.SelectedItem == null)
                return BinaryGameType.UpDown;

            return (BinaryGameType)comboboxBinaryGameType.SelectedItem;
        }

        /// <summary>
        /// Records the id and hides both open-position grids; the tick handler checks
        /// gridOpenPositionParams to decide whether to store prices.
        /// </summary>
        private void SwitchToViewPosition(ulong positionId)
        {
            _positionId = positionId;
            gridOpenBinaryPosition.Visibility = Visibility.Collapsed;
            gridOpenPositionParams.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Returns to the open form. It resets the order type to market and reloads the asset list,
        /// which starts the chain of dependent loads again.
        /// </summary>
        private void SwitchToOpenPosition()
        {
            _positionId = 0;
            gridOpenBinaryPosition.Visibility = Visibility.Visible;
            gridOpenPositionParams.Visibility = Visibility.Visible;
            EnableTradeOpenControls(true);
            comboboxOrderType.SelectedIndex = 0;

            InitializeBinarySymbols();
        }

        /// <summary>
        /// The execution price field is enabled only when the order type is pending (index other
        /// than 0), so market orders never read it.
        /// </summary>
        private void EnableTradeOpenControls(bool enabled)
        {
            comboboxOrderType.IsEnabled = enabled;
            comboboxInvestment.IsEnabled = enabled;
            comboboxExpiration.IsEnabled = enabled;
            if (enabled)
                updownExecutionPrice.IsEnabled = comboboxOrderType.SelectedIndex != 0;
            else
                updownExecutionPrice.IsEnabled = false;
            EnableTradeButton(buttonUp, enabled);
            EnableTradeButton(buttonDown, enabled);
        }

        #endregion

        #region Event handlers

        /// <summary>
        /// Relabels the two trade buttons for the selected game type; buttonUp_Click and
        /// buttonDown_Click map the same types to position types.
        /// </summary>
        private void comboboxBinaryGameType_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var gameType = GetCurrentBinaryGameType();
            switch (gameType)
            {
                case BinaryGameType.UpDown:
                    buttonUp.Content = Strings.GEN_Up;
                    buttonDown.Content = Strings.GEN_Down;
                    break;

                case BinaryGameType.BigSmall:
                    buttonUp.Content = Strings.GEN_Big;
                    buttonDown.Content = Strings.GEN_Small;
                    break;

                case BinaryGameType.EvenOdd:
                    buttonUp.Content = Strings.GEN_Even;
                    buttonDown.Content = Strings.GEN_Odd;
                    break;
            }
        }

        /// <summary>
        /// Enables trading only for text that parses as a number greater than zero; empty,
        /// non-numeric, zero or negative input disables both buttons. The payout is recomputed in
        /// both cases.
        /// </summary>
        private void comboboxInvestment_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            double investment;

            if (!double.TryParse(comboboxInvestment.Text, out investment) || investment <= 0)
            {
                EnableTradeButton(buttonUp, false);
                EnableTradeButton(buttonDown, false);
            }
            else
            {
                EnableTradeButton(buttonUp, true);
                EnableTradeButton(buttonDown, true);

                comboboxInvestment.SelectedIndex = -1;
            }

            UpdatePayout();
        }

        /// <summary>
        /// Payout is recomputed for a selected expiration. Without one, the percent shows "0" and
        /// the payout value keeps its last text.
        /// </summary>
        private void comboboxExpiration_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            BinaryExpirationModel expirationModel = comboboxExpiration.SelectedItem as BinaryExpirationModel;

            if (expirationModel != null)
            {
                UpdatePayout();
            }
            else
            {
                textblockPayoutPercent.Text = "0";
            }
        }

        /// <summary>
        /// Payout value is investment times (1 + percent / 100). For example, 100 at 80 % gives
        /// 180.00. Without a selected expiration the percent is 0, so the value equals the
        /// investment.
        /// </summary>
        private void UpdatePayout()
        {
            double investment;
            if (double.TryParse(comboboxInvestment.Text, out investment) && investment > 0)
            {
                BinaryExpirationModel expirationModel = comboboxExpiration.SelectedItem as BinaryExpirationModel;

                int payoutPercent = expirationModel != null ? GetPayoutPercent(expirationModel) : 0;
                textblockPayoutPercent.Text = payoutPercent.ToString("N0");
                textblockPayoutValue.Text = (investment * (1 + payoutPercent / 100.0)).ToString("N2");
            }
            else
            {
                textblockPayoutValue.Text = "-";
            }
        }

        /// <summary>
        /// Only binary expirations carry a profit percent here; range expirations count as 0.
        /// </summary>
        private int GetPayoutPercent(BinaryExpirationModel expirationModel)
        {
            if (expirationModel.ExpirationType == BinaryExpirationType.Binary)
            {
                return expirationModel.BinaryExpiration.Profit;
            }

            return 0;
        }

        /// <summary>
        /// Maps the upper button to Up, Even or Big. buttonDown_Click maps the lower one to Down,
        /// Odd or Small in the same way.
        /// </summary>
        private void buttonUp_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var gameType = GetCurrentBinaryGameType();
            switch (gameType)
            {
                case BinaryGameType.UpDown:
                    OpenPosition(BinaryPositionType.Up);
                    break;

                case BinaryGameType.EvenOdd:
                    OpenPosition(BinaryPositionType.Even);
                    break;

                case BinaryGameType.BigSmall:
                    OpenPosition(BinaryPositionType.Big);
                    break;
            }
        }

        private void buttonDown_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var gameType = GetCurrentBinaryGameType();
            switch (gameType)
            {
                case BinaryGameType.UpDown:
                    OpenPosition(BinaryPositionType.Down);
                    break;

                case BinaryGameType.EvenOdd:
                    OpenPosition(BinaryPositionType.Odd);
                    break;

                case BinaryGameType.BigSmall:
                    OpenPosition(BinaryPositionType.Small);
                    break;
            }
        }

        private void buttonBuyRange_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            OpenPosition(BinaryPositionType.Range);
        }

        private async void buttonClosePosition_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Pending trades cannot be closed here. The button is disabled during the request so
            // repeated clicks send nothing more.
            if (_tradeModel != null && !_tradeModel.IsPending)
            {
                buttonClosePosition.IsEnabled = false;

                try
                {
                    await Task.Run(() => ApplicationController.Instance.CloseBinaryPosition(_tradeModel.TradeId));

                    // The timer may have finalised the position while the request ran.
                    if (!IsLoaded || _tradeModel == null)
                        return;

                    InitializeClosedPosition(_tradeModel);
                }
                catch (System.ServiceModel.FaultException<ServiceFaultInfo> ex)
                {
                    if (IsLoaded)
                    {
                        var message = ApplicationController.Instance.GetLocalizedMessage(ex.Detail.Message);
                        MessageBox.Show(this, message, Strings.GEN_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                catch (Exception ex)
                {
                    if (IsLoaded)
                        MessageBox.Show(this, ex.Message, Strings.GEN_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void buttonClose_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Checks the inputs in order (numeric investment, positive investment, selected
        /// expiration), then sends a market order or a pending order. Each failed check shows a
        /// message and returns with the controls unchanged.
        /// </summary>
        private void OpenPosition(BinaryPositionType positionType)
        {
            textblockStatus.Text = string.Empty;

            double investment;

            if (!double.TryParse(comboboxInvestment.Text, out investment))
            {
                MessageBox.Show(Strings.MSG_InvestmentMustBeNumber, Strings.GEN_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (investment <= 0)
            {
                MessageBox.Show(Strings.MSG_WrongValueOfInvestment, Strings.GEN_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            BinaryExpirationModel expirationModel = comboboxExpiration.SelectedItem as BinaryExpirationModel;

            if (expirationModel == null)
            {
                MessageBox.Show(Strings.MSG_WrongValueOfExpiration, Strings.GEN_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (positionType != BinaryPositionType.Range)
            {
                // Index 0 is the market entry, which opens at once with the selected period.
                if (comboboxOrderType.SelectedIndex == 0)
                {
                    OpenPosition(_symbolInfo.Symbol, investment, expirationModel.PeriodSeconds, positionType);
                }
                else
                {
                    if (updownExecutionPrice.Value == null || updownExecutionPrice.Value <= 0)
                    {
                        MessageBox.Show(Strings.MSG_WrongExecutionPrice, Strings.GEN_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    // The distance from the current bid is converted to points and compared with
                    // the symbol's minimum level. Example: bid 1.10000, price 1.10020, Multiply
                    // 100000 gives 20 points; with a level of 30, 20 - 30 < 0, so the order is
                    // refused.
                    double diffPrice = Math.Abs(_currentPrice - updownExecutionPrice.Value.Value);
                    if ((long)Math.Round(diffPrice * _symbolInfo.Multiply) - _symbolInfo.LimitStopLevel < 0)
                    {
                        MessageBox.Show(string.Format(Strings.MSG_ExecutionPriceLimitLevel, _symbolInfo.LimitStopLevel), Strings.GEN_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    CreatePendingOrder(_symbolInfo.Symbol, investment, updownExecutionPrice.Value.Value, expirationModel.PeriodSeconds, positionType);
                }
            }

            // The async calls above return at their first await, so this runs while the request is
            // in flight and keeps the form disabled until the request's handler enables it again.
            EnableTradeOpenControls(false);
        }

        /// <summary>
        /// Opens a market position off the UI thread. On success it saves the parameters as this
        /// symbol's defaults, opens the positions window at the new id and re-enables the form. A
        /// null result means off quotes.
        /// </summary>
        private async void OpenPosition(string symbol, double investment, int period, BinaryPositionType positionType)
        {
            try
            {
                SelveRo.Proxy.BinaryPositionData positionData = null;
                await Task.Run(() => positionData = ApplicationController.Instance.OpenBinaryPosition(symbol, investment, period, positionType));

                if (!IsLoaded)
                    return;

                if (positionData != null)
                {
                    // The saved game type, investment and period are what the Initialize methods
                    // restore the next time this symbol is selected.
                    ApplicationController.Instance.SetBoLastParams(symbol, GetCurrentBinaryGameType(), investment, period);
                    ApplicationController.Instance.ShowPositionsCompactWindow(this, positionData.Id);
                    EnableTradeOpenControls(true);
                }
                else
                {
                    MessageBox.Show(Strings.MSG_OffQuotes, Strings.WINDOW_BinaryOptionTrading, MessageBoxButton.OK, MessageBoxImage.Error);
                    EnableTradeOpenControls(true);
                }
            }
            catch (Exception ex)
            {
                if (IsLoaded)
                {
                    var message = ApplicationController.Instance.GetLocalizedMessage(ex.Message);
                    MessageBox.Show(message, Strings.WINDOW_BinaryOptionTrading, MessageBoxButton.OK, MessageBoxImage.Error);
                    EnableTradeOpenControls(true);
                }
            }
        }

        /// <summary>
        /// Opens a range position between the two prices. On success it saves the parameters and
        /// switches to viewing the new position id; otherwise it shows an error and re-enables the
        /// form.
        /// </summary>
        private async void OpenRangePosition(string symbol, double investment, int period, double priceMin, double priceMax)
        {
            try
            {
                TradePlatformAdapter.Objects.BinaryPositionInfo positionInfo = null;
                await Task.Run(() => positionInfo = ApplicationController.Instance.OpenBinaryRangePosition(symbol, investment, period, priceMin, priceMax));

                if (!IsLoaded)
                    return;

                if (positionInfo != null)
                {
                    ApplicationController.Instance.SetBoLastParams(symbol, GetCurrentBinaryGameType(), investment, period);
                    SwitchToViewPosition(positionInfo.MTPositionId);
                }
                else
                {
                    MessageBox.Show(Strings.MSG_OffQuotes, Strings.WINDOW_BinaryOptionTrading, MessageBoxButton.OK, MessageBoxImage.Error);
                    EnableTradeOpenControls(true);
                }
            }
            catch (Exception ex)
            {
                if (IsLoaded)
                {
                    var message = ApplicationController.Instance.GetLocalizedMessage(ex.Message);
                    MessageBox.Show(message, Strings.WINDOW_BinaryOptionTrading, MessageBoxButton.OK, MessageBoxImage.Error);
                    EnableTradeOpenControls(true);
                }
            }
        }

        /// <summary>
        /// Places a pending order at the given price. On success it switches to viewing the order
        /// id, and the form stays disabled because it is hidden; failure shows an error and
        /// re-enables it.
        /// </summary>
        private async void CreatePendingOrder(string symbol, double investment, double price, int period, BinaryPositionType positionType)
        {
            try
            {
                TradePlatformAdapter.Objects.BinaryPendingOrderInfo pendingOrder = null;
                await Task.Run(() => pendingOrder = ApplicationController.Instance.CreateBinaryPendingOrder(symbol, investment, price, period, positionType));

                if (!IsLoaded)
                    return;

                if (pendingOrder != null)
                {
                    ApplicationController.Instance.SetBoLastParams(symbol, GetCurrentBinaryGameType(), investment, period);
                    SwitchToViewPosition(pendingOrder.MTOrderId);
                }
                else
                {
                    MessageBox.Show(Strings.MSG_OffQuotes, Strings.WINDOW_BinaryOptionTrading, MessageBoxButton.OK, MessageBoxImage.Error);
                    EnableTradeOpenControls(true);
                }
            }
            catch (Exception ex)
            {
                if (IsLoaded)
                {
                    var message = ApplicationController.Instance.GetLocalizedMessage(ex.Message);
                    MessageBox.Show(message, Strings.WINDOW_BinaryOptionTrading, MessageBoxButton.OK, MessageBoxImage.Error);
                    EnableTradeOpenControls(true);
                }
            }
        }

        /// <summary>
        /// Waits for the server to record a close time, then hides the close controls and writes
        /// the result into the model. Polling runs off the UI thread, every 500 ms, until CloseTime
        /// is set.
        /// </summary>
        private async void InitializeClosedPosition(BinaryTradeModel tradeModel)
        {
            // Clearing the field at once stops the timer from calling this again while the poll
            // runs, and makes the close button handler skip stale work.
            _tradeModel = null;

            try
            {
                BinaryPositionInfo positionInfo = null;

                await Task.Run(() =>
                {
                    positionInfo = ApplicationController.Instance.GetBinaryPosition(tradeModel.TradeId);
                    // A null reply is turned into a connection-lost error, which the catch
                    // localizes and shows.
                    if (positionInfo == null)
                        throw new Exception(Strings.MSG_ConnectionLost);

                    while (positionInfo.CloseTime == DateTime.MinValue)
                    {
                        System.Threading.Thread.Sleep(500);
                        positionInfo = ApplicationController.Instance.GetBinaryPosition(tradeModel.TradeId);
                        if (positionInfo == null)
                            throw new Exception(Strings.MSG_ConnectionLost);
                    }
                });

                if (!IsLoaded)
                    return;

                buttonClosePosition.Visibility = Visibility.Hidden;
                textblockWinLoss.Visibility = Visibility.Hidden;
                tradeModel.UpdateAsClosed(positionInfo);
            }
            catch (Exception ex)
            {
                if (IsLoaded)
                {
                    var message = ApplicationController.Instance.GetLocalizedMessage(ex.Message);
                    MessageBox.Show(message, Strings.GEN_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Decides whether the trade can be closed early and previews its result. During the freeze
        /// period after opening or before expiry, both the button and the preview are hidden.
        /// </summary>
        private void UpdateCloseNowButtonContent()
        {
            if (_tradeModel != null && !_tradeModel.IsPending)
            {
                // Freezing needs manual close enabled and a positive freeze time. For example,
                // with a 30 s freeze the button stays hidden for the first 30 s after opening and
                // the last 30 s before expiry, measured in server-adjusted UTC.
                if (_tradeModel.PositionInfo.ManualCloseMode != ManualCloseMode.Disabled
                    && _tradeModel.PositionInfo.ManualCloseFreezeTime > 0
                    && ((DateTime.UtcNow.AddSeconds(_serverTimeDiff)) - _tradeModel.PositionInfo.OpenTime < TimeSpan.FromSeconds(_tradeModel.PositionInfo.ManualCloseFreezeTime)
                        || _tradeModel.PositionInfo.ExpireTime - (DateTime.UtcNow.AddSeconds(_serverTimeDiff)) < TimeSpan.FromSeconds(_tradeModel.PositionInfo.ManualCloseFreezeTime)))
                {
                    buttonClosePosition.Visibility = Visibility.Hidden;
                    textblockWinLoss.Visibility = Visibility.Hidden;
                }
                else
                {
                    // A fixed commission is a flat share of volume: volume 100 at 5 % shows a loss
                    // of 5.00.
                    if (_tradeModel.PositionInfo.ManualCloseMode == ManualCloseMode.FixedCommission)
                    {
                        buttonClosePosition.Visibility = Visibility.Visible;
                        textblockWinLoss.Visibility = Visibility.Visible;
                        double commissionSum = _tradeModel.PositionInfo.Volume * _tradeModel.PositionInfo.ManualCloseCommissionPercent / 100.0;
                        buttonClosePosition.IsEnabled = true;
                        textblockWinLoss.Text = string.Format("{0}: {1:N2}", Strings.GEN_LOSS, commissionSum);
                        textblockWinLoss.Foreground = Brushes.Red;
                    }
                    else if (_tradeModel.PositionInfo.ManualCloseMode == ManualCloseMode.DynamicCommission)
                    {
                        buttonClosePosition.Visibility = Visibility.Visible;
                        textblockWinLoss.Visibility = Visibility.Visible;
                        var openTime = (DateTime.UtcNow.AddSeconds(_serverTimeDiff)) - _tradeModel.PositionInfo.OpenTime;
                        var openSpan = openTime.TotalMilliseconds;
                        var allSpan = (_tradeModel.PositionInfo.ExpireTime - _tradeModel.PositionInfo.OpenTime).TotalMilliseconds;
                        var percent = openSpan / allSpan;
                        var isWin = _tradeModel.GetPositionWinState();
                        // A winning trade earns its profit percent in proportion to elapsed time,
                        // minus the commission. Volume 100, 80 % profit, half elapsed and 5 %
                        // commission give 40 - 5 = 35.00. A negative result disables closing.
                        if (isWin == true)
                        {
                            double profit = _tradeModel.PositionInfo.Volume * _tradeModel.PositionInfo.ProfitPercent / 100.0 * percent;
                            profit -= _tradeModel.PositionInfo.Volume * _tradeModel.PositionInfo.ManualCloseCommissionPercent / 100.0;
                            if (profit < 0)
                            {
                                buttonClosePosition.IsEnabled = false;
                                textblockWinLoss.Text = string.Empty;
                                return;
                            }
                            else
                            {
                                buttonClosePosition.IsEnabled = true;
                                textblockWinLoss.Text = string.Format("{0}: {1:N2}", Strings.GEN_WIN, profit);
                                textblockWinLoss.Foreground = _brushUp;
                            }
                        }
                        else
                        {
                            var loss = _tradeModel.PositionInfo.Volume - _tradeModel.PositionInfo.Volume * _tradeModel.PositionInfo.LossPercent / 100.0;
                            var losses = loss * percent + _tradeModel.PositionInfo.Volume * _tradeModel.PositionInfo.ManualCloseCommissionPercent / 100.0;
                            if (losses > loss)
                            {
                                buttonClosePosition.IsEnabled = false;
                                textblockWinLoss.Text = string.Empty;
                                return;
                            }
                            else
                            {
                                buttonClosePosition.IsEnabled = true;
                                textblockWinLoss.Text = string.Format("{0}: {1:N2}", Strings.GEN_LOSS, losses);
                                textblockWinLoss.Foreground = Brushes.Red;
                            }
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Market mode disables the execution price. Pending mode enables it and fills a blank or
        /// zero value with the latest bid, so the user starts from the current price.
        /// </summary>
        private void comboboxOrderType_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (comboboxOrderType.SelectedIndex == 0)
            {
                updownExecutionPrice.IsEnabled = false;
            }
            if (comboboxOrderType.SelectedIndex == 1)
            {
                updownExecutionPrice.IsEnabled = true;

                if (updownExecutionPrice.Value == null || updownExecutionPrice.Value == 0)
                {
                     updownExecutionPrice.Value = _currentPrice;
                }

                var hline = new HorizontalLine();
                hline.ShowAlways = true;
                hline.Stroke = Brushes.LightGreen;
                hline.StrokeThickness = 1;
                hline.Value = updownExecutionPrice.Value.Value;
                hline.ValueFontSize = 12;
                hline.ValueDrawStyle = HorizontalLineValueDrawStyle.AboveLineAtRight;
                hline.Header = "";
                hline.HeaderFontSize = 12;
                hline.HeaderDrawStyle = HorizontalLineHeaderDrawStyle.AboveLineAtLeft;
            }
        }

        /// <summary>
        /// Leaves view mode for the open form, which reloads the asset list.
        /// </summary>
        private void buttonBack_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            SwitchToOpenPosition();
        }

        private void updownExecutionPrice_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
        }

        /// <summary>
        /// Applies the chosen asset's precision to the price control, resets game type, order type
        /// and price, then starts the three loads that depend on the symbol. The asset combo stays
        /// disabled until InitializeGameTypes finishes.
        /// </summary>
        private void comboboxAsset_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The fallback entry of InitializeBinarySymbols has no local info; its defaults from Show
            // are kept.
            _symbolInfo = ApplicationController.Instance.GetSymbolInfo((string)comboboxAsset.SelectedItem) ?? _symbolInfo;
            _priceFormat = "F" + _symbolInfo.Precision;
            updownExecutionPrice.FormatString = _priceFormat;
            // One increment step moves the price by one point, for example 0.00001 at precision 5.
            updownExecutionPrice.Increment = _symbolInfo.PointSize;

            comboboxBinaryGameType.SelectedIndex = 0;
            comboboxOrderType.SelectedIndex = 0;
            updownExecutionPrice.Value = 0;

            // Order type choice is shown only for symbols that allow pending orders.
            gridOrderType.Visibility = _symbolInfo.PendingOrdersEnabled ? Visibility.Visible : Visibility.Hidden;

            comboboxAsset.IsEnabled = false;

            InitializeExpirations();
            InitializeInvestment();
            InitializeGameTypes();
        }

        /// <summary>
        /// Hands the current symbol to the controller, which switches away from this compact
        /// window.
        /// </summary>
        private void buttonFullView_Click(object sender, RoutedEventArgs e)
        {
            ApplicationController.Instance.SwitchCompactBinaryPositionWindow(this, _symbolInfo.Symbol);
        }
    }
}
