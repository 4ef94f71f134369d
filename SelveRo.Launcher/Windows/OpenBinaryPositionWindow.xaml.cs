/*
 * Runs a window that opens one binary option on a symbol and then follows it until it closes. Show
 * stores the account and symbol. When the server is connected, it starts background loads of
 * expirations, game types and chart bars, which post their results back through the Dispatcher,
 * and it measures the server clock offset. A 500 ms UI timer then drives the window. It closes the
 * window two seconds after a status message and refreshes expirations before a position exists.
 * Once a position is open, it counts down to expiry and recomputes the win state, payout and
 * close-now offer. Stopping the timer ends live updates, and InitializePositionInfo then polls the
 * server until the position reports a close time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TradePlatformAdapter.Objects;
using SelveRo.Launcher.Controllers;
using SelveRo.Launcher.Localization;
using SelveRo.Launcher.Model;
using SelveRo.Proxy;
using System.Windows.Threading;
using System.ServiceModel;
using AlvaTro.Windows.Stock.Data;

namespace SelveRo.Launcher.Windows
{
    public partial class OpenBinaryPositionWindow : Window
    {
        /// <summary>
        /// Account number used only in the window title.
        /// </summary>
        private int _account;
        /// <summary>
        /// Fixed-point format string such as "F5", built from the symbol precision and used for
        /// every price shown.
        /// </summary>
        private string _priceFormat;
        /// <summary>
        /// Latest bid for the symbol; GetPositionWinState judges the open position against this
        /// value, not the ask.
        /// </summary>
        private double _currentPrice;
        private SymbolInfo _symbolInfo;
        /// <summary>
        /// Time from which the two-second auto-close is counted. DateTime.MaxValue keeps it off,
        /// because the difference from now is then negative and never reaches 2000 ms.
        /// </summary>
        DateTime _lastStatusChangeTime;
        /// <summary>
        /// Local time of the last expiration refresh, used to allow at most one refresh per five
        /// seconds; MinValue lets the first one run at once.
        /// </summary>
        DateTime _lastExpirationsRefreshTime;
        /// <summary>
        /// Server id of the position opened from this window, set when the open request succeeds
        /// and used for every later GetBinaryPosition call.
        /// </summary>
        ulong _positionId;
        /// <summary>
        /// Whole seconds to add to local UTC to get server UTC; it stays 0 until InitializeTimeSync
        /// finishes, so early ticks use the local clock.
        /// </summary>
        int _serverTimeDiff;
        /// <summary>
        /// Null until a position has been opened and fetched; it is assigned on a worker thread and
        /// read by the timer and handlers on the UI thread.
        /// </summary>
        BinaryPositionInfo _positionInfo;

        /// <summary>
        /// Drives all periodic UI work. Its enabled state also works as a flag: the tick handler
        /// ignores prices while it is stopped, and InitializePositionInfo then waits for a close
        /// time.
        /// </summary>
        DispatcherTimer _refreshTimerUI;

        public OpenBinaryPositionWindow()
        {
            InitializeComponent();

            // Created here and running before Show is called, so ticks can fire while the window
            // is still being prepared; each tick checks _positionInfo before using it.
            _refreshTimerUI = new DispatcherTimer();
            _refreshTimerUI.Tick += new EventHandler(RefreshUI_Tick);
            _refreshTimerUI.Interval = new TimeSpan(0, 0, 0, 0, 500);
            _refreshTimerUI.IsEnabled = true;

            _lastStatusChangeTime = DateTime.MaxValue;
            _lastExpirationsRefreshTime = DateTime.MinValue;

            // Both stay hidden until code decides to show them: the game type box only when more
            // than one type is offered, the close button only in a manual-close mode.
            comboboxBinaryGameType.Visibility = System.Windows.Visibility.Hidden;
            buttonClosePosition.Visibility = System.Windows.Visibility.Hidden;
        }

        private void RefreshUI_Tick(object sender, EventArgs e)
        {
            // Runs on the UI thread every 500 ms; the three blocks below are independent and can
            // all act on the same tick.
            DateTime currentLocalTime = DateTime.Now;

            // Closes the window two seconds after a status message was set. Resetting to MaxValue
            // first stops a second Close call on a later tick.
            if ((currentLocalTime - _lastStatusChangeTime).TotalMilliseconds >= 2000)
            {
                _lastStatusChangeTime = DateTime.MaxValue;
                this.Close();
            }

            if (_positionInfo == null)
            {
                // The second-of-minute on the server clock. Refreshes are allowed only in server
                // seconds 1 to 8, and at most once per five seconds. With 500 ms ticks, that gives
                // up to two refreshes in that window each minute.
                int currentServerSecond = currentLocalTime.AddSeconds(_serverTimeDiff).Second;
                if (currentServerSecond > 0 && currentServerSecond < 9)
                {
                    if ((currentLocalTime - _lastExpirationsRefreshTime).TotalSeconds > 5)
                    {
                        _lastExpirationsRefreshTime = currentLocalTime;
                        RefreshExpirations();
                    }
                }
            }

            if (_positionInfo != null)
            {
                // Seconds left until expiry on the server clock: ExpireTime minus local UTC, minus
                // the server offset. Example: expiry 30 s after local now and offset 3 gives 27
                // seconds left.
                int offsetSeconds = (int)(_positionInfo.ExpireTime - DateTime.UtcNow).TotalSeconds;
                offsetSeconds -= _serverTimeDiff;
                if (offsetSeconds >= 0)
                {
                    // The progress control counts upward, so elapsed seconds are the total minus
                    // the seconds left.
                    roundProgress.CurrentSeconds = roundProgress.TotalSeconds - offsetSeconds;
                    UpdateCloseNowButtonContent();
                    UpdateProfitContent();
                }
                else
                {
                    // At expiry the timer stops first, so InitializePositionInfo sees it disabled
                    // and waits for the server close time, and incoming ticks no longer overwrite
                    // the price.
                    _refreshTimerUI.Stop();
                    InitializePositionInfo();
                    textblockPayout.Text = string.Empty;
                    textblockCurrentPrice.Text = string.Empty;
                }
            }
        }

        /// <summary>
        /// Entry point instead of the parameterless Show. It sets up state, subscribes to ticks and
        /// then shows the window. When there is no connection, trading is disabled and the window
        /// closes itself shortly after.
        /// </summary>
        public void Show(int account, string symbol)
        {
            _account = account;
            this.Title = string.Format("{0}: {1}", account, Strings.WINDOW_BinaryOptionTrading);

            // Without symbol info from the controller, a fallback precision is used: 3 decimals
            // when the name contains "JPY", otherwise 5.
            _symbolInfo = ApplicationController.Instance.GetSymbolInfo(symbol);
            if (_symbolInfo == null)
            {
                _symbolInfo = new SymbolInfo()
                {
                    Symbol = symbol,
                    Precision = symbol.Contains("JPY") ? 3 : 5
                };
            }
            _priceFormat = "F" + _symbolInfo.Precision;

            textblockAsset.Text = symbol;
            textblockAsset2.Text = symbol;

            // The expiration, game type and chart loads below run in the background, so the trade
            // buttons can be enabled before any expiration exists. OpenPosition checks the
            // selection again before it sends anything.
            if (ApplicationController.Instance.ConnectionStatus == ServerConnectionStatus.Connected)
            {
                InitializeExpirations();
                InitializeInvestment();
                InitializeGameTypes();
                InitializeTimeSync();
                InitializeChart();
                EnableTradeButton(buttonCall, true);
                EnableTradeButton(buttonPut, true);
            }
            else
            {
                textblockStatus.Text = Strings.MSG_ServerDisconnected;
                // Set two seconds ahead, so the tick handler closes the window about four seconds
                // after this message appears.
                _lastStatusChangeTime = DateTime.Now.AddSeconds(2);
                EnableTradeButton(buttonCall, false);
                EnableTradeButton(buttonPut, false);
            }

            stockChart.Charts[0].RightValueAxis.ValuesFormatString = _priceFormat;

            // The subscription to the controller's event is removed in OnClosed; until then each
            // tick for this symbol updates the window.
            ApplicationController.Instance.TickReceived += ApplicationController_TickReceived;

            // Shows the last known price at once instead of waiting for the next tick.
            TickInfo lastTick = ApplicationController.Instance.ProfitCalculator.GetLastTick(_symbolInfo.Symbol);
            if (lastTick != null)
            {
                UpdatePrice(lastTick.Bid, lastTick.Ask);
            }

            this.Show();
        }

        private void ApplicationController_TickReceived(object sender, TickEventArgs e)
        {
            // Ticks for other symbols are ignored. So are ticks while the timer is stopped, which
            // keeps the final close price shown after expiry or a close request.
            if (e.Symbol == _symbolInfo.Symbol && _refreshTimerUI.IsEnabled)
            {
                UpdatePrice(e.Bid, e.Ask);
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            _refreshTimerUI.Stop();
            // The controller outlives this window, so without removing the handler it would keep
            // the window referenced and keep calling UpdatePrice.
            ApplicationController.Instance.TickReceived -= ApplicationController_TickReceived;
        }

        private void UpdatePrice(double bid, double ask)
        {
            this._currentPrice = bid;

            // Before a position exists, the bid goes to the rate field of the open panel. While
            // the position is open, it goes to the current price field. Once a close time is
            // known, the server's close price stays shown.
            if (this._positionInfo == null)
            {
                this.textblockRateGreen.Text = bid.ToString(_priceFormat);
            }
            else if (this._positionInfo.CloseTime == DateTime.MinValue)
            {
                this.textblockCurrentPrice.Text = this._currentPrice.ToString(_priceFormat);
            }
        }

        private void InitializeExpirations()
        {
            // The expiration request runs off the UI thread; items are added and selected only
            // through Dispatcher.Invoke.
            ThreadPool.QueueUserWorkItem((wi) =>
                {
                    try
                    {
                        var expirations = ApplicationController.Instance.GetExpirations(_symbolInfo.Symbol);
                        this.Dispatcher.Invoke(new Action(() =>
                            {
                                if (expirations != null)
                                {
                                    foreach (var expiration in expirations)
                                    {
                                        comboboxExpiration.Items.Add(expiration);
                                    }
                                    // Selects the first expiration as a default before the
                                    // last-used period is tried.
                                    comboboxExpiration.SelectedIndex = 0;
                                    comboboxInvestment.IsEnabled = true;
                                    // The trade buttons follow the stake checks of its text.
                                    comboboxInvestment_TextChanged(null, null);

                                    // Reselects the expiration whose Period matches the last
                                    // parameters saved for this symbol; if none matches, the first
                                    // item stays selected.
                                    var boParams = ApplicationController.Instance.GetBoLastParams(_symbolInfo.Symbol);
                                    if (boParams != null)
                                    {
                                        var lastExpiration = expirations.FirstOrDefault((exp) => { return exp.Period == boParams.Period; });
                                        if (lastExpiration != null)
                                        {
                                            comboboxExpiration.SelectedItem = lastExpiration;
                                        }
                                    }
                                }
                            }));
                    }
                    catch (Exception ex)
                    {
                    }
                });
        }

        /// <summary>
        /// Merges a fresh expiration list into the combo box by Period, instead of replacing the
        /// items, so the selected object survives a refresh.
        /// </summary>
        private void RefreshExpirations()
        {
            ThreadPool.QueueUserWorkItem((wi) =>
                {
                    try
                    {
                        var expirations = ApplicationController.Instance.GetExpirations(_symbolInfo.Symbol);
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            if (expirations != null)
                            {
                                //update existing and remove outdated items
                                var expirationList = expirations.ToList();
                                ExpirationData newExpiration;
                                // Iterates over a copy, because items are removed from the combo
                                // box inside the loop.
                                foreach (var expiration in comboboxExpiration.Items.OfType<ExpirationData>().ToArray())
                                {
                                    newExpiration = expirationList.FirstOrDefault(exp => { return exp.Period == expiration.Period; });
                                    if (newExpiration == null)
                                    {
                                        // A removed period goes away; if it was the selected one,
                                        // the first remaining item is selected.
                                        comboboxExpiration.Items.Remove(expiration);
                                        if (comboboxExpiration.SelectedItem == null)
                                        {
                                            comboboxExpiration.SelectedIndex = 0;
                                        }
                                    }
                                    else
                                    {
                                        // Known periods are updated in place with the new Profit
                                        // and Loss and taken out of the list, so only periods new
                                        // to the box remain afterwards.
                                        expiration.Profit = newExpiration.Profit;
                                        expiration.Loss = newExpiration.Loss;
                                        expirationList.Remove(newExpiration);
                                    }
                                }

                                //add new items
                                if (expirationList.Count > 0)
                                {
                                    // Each item is inserted at index 0, so the list is reversed
                                    // first to keep the server order at the top. Example: new [A,
                                    // B] becomes [B, A], and inserting B then A leaves A, B at the
                                    // top.
                                    expirationList.Reverse();
                                    foreach (var newExp in expirationList)
                                    {
                                        comboboxExpiration.Items.Insert(0, newExp);
                                    }
                                }

                                // Called directly so the payout percent and value reflect the
                                // Profit values that were just updated in place.
                                comboboxExpiration_SelectionChanged(null, null);
                            }
                        }));
                    }
                    catch (Exception ex)
                    {
                    }
                });
        }

        /// <summary>
        /// Fills the game type box from the position types the server supports for the symbol. One
        /// side of each pair is checked: Up for up/down, Big for big/small, Even for even/odd.
        /// </summary>
        private void InitializeGameTypes()
        {
            ThreadPool.QueueUserWorkItem((wi) =>
                {
                    try
                    {
                        var positionTypes = ApplicationController.Instance.GetBinaryPositionTypes(_symbolInfo.Symbol);
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            if (positionTypes != null)
                            {
                                if (positionTypes.Contains(BinaryPositionType.Up))
                                {
                                    comboboxBinaryGameType.Items.Add(BinaryGameType.UpDown);
                                }

                                if (positionTypes.Contains(BinaryPositionType.Big))
                                {
                                    comboboxBinaryGameType.Items.Add(BinaryGameType.BigSmall);
                                }

                                if (positionTypes.Contains(BinaryPositionType.Even))
                                {
                                    comboboxBinaryGameType.Items.Add(BinaryGameType.EvenOdd);
                                }

                                if (comboboxBinaryGameType.Items.Count > 0)
                                {
                                    // Defaults to the first type, then tries the last type saved
                                    // for this symbol.
                                    comboboxBinaryGameType.SelectedIndex = 0;
                                    var boParams = ApplicationController.Instance.GetBoLastParams(_symbolInfo.Symbol);
                                    if (boParams != null)
                                    {
                                        comboboxBinaryGameType.SelectedItem = boParams.GameType;
                                    }

                                    // With a single type there is nothing to choose, so the box
                                    // stays hidden and that type is used.
                                    if (comboboxBinaryGameType.Items.Count > 1)
                                    {
                                        comboboxBinaryGameType.Visibility = System.Windows.Visibility.Visible;
                                    }
                                }
                            }
                        }));
                    }
                    catch (Exception ex)
                    {
                    }
                });
        }

        /// <summary>
        /// Runs on the UI thread. It offers the predefined stakes and restores the last stake used
        /// for this symbol as editable text.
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

        private void InitializeTimeSync()
        {
            ThreadPool.QueueUserWorkItem((wi) =>
            {
                try
                {
                    // Times one GetServerInfo round trip. Half of it is taken as the delay from
                    // the server reading its clock until the reply arrives, by which that clock
                    // has moved on.
                    DateTime localTimeStart = DateTime.UtcNow;
                    ServerInfo serverInfo = ApplicationController.Instance.GetServerInfo();
                    DateTime localTimeEnd = DateTime.UtcNow;
                    TimeSpan rpcAvgTime = TimeSpan.FromTicks((localTimeEnd - localTimeStart).Ticks / 2);
                    // serverInfo.Time is shifted by TimeZone hours to get server UTC. Example: a
                    // 400 ms round trip and server UTC 3 s ahead of localTimeEnd gives round(3 +
                    // 0.2) = 3.
                    _serverTimeDiff = (int)Math.Round((serverInfo.Time.AddHours(-serverInfo.TimeZone) - localTimeEnd).TotalSeconds + rpcAvgTime.TotalSeconds);
                }
                catch (Exception exc)
                {
                }
            });
        }

        private void InitializeChart()
        {
            ThreadPool.QueueUserWorkItem((wi) =>
            {
                // Loads the last 30 one-minute bars for the chart; a failed request leaves the
                // chart empty.
                try
                {
                    var quotations = ApplicationController.Instance.GetQuotationHistory(_symbolInfo.Symbol, QuotationPeriod._1M, 30);
                    if (quotations != null)
                    {
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            chartDataSet.ItemsSource = quotations;
                        }));
                    }
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Shows stake times one plus the profit percent. Example: 100 at 80% shows 180.00. With no
        /// expiration selected the profit is 0, so the stake itself is shown; an invalid stake
        /// shows "-".
        /// </summary>
        private void UpdatePayout()
        {
            double investment;
            if (double.TryParse(comboboxInvestment.Text, out investment) &&
                investment > 0)
            {
                var expiration = comboboxExpiration.SelectedItem as ExpirationData;
                double profit = expiration != null ? expiration.Profit : 0;
                textblockPayoutValue.Text = (investment * (1 + profit / 100)).ToString("N2");
            }
            else
            {
                textblockPayoutValue.Text = "-";
            }
        }

        private void EnableTradeButton(Button button, bool enabled)
        {
            button.IsEnabled = enabled;
            // Gray text marks a disabled trade button in addition to IsEnabled.
            button.Foreground = enabled ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.Gray;
        }

        private BinaryGameType GetCurrentBinaryGameType()
        {
            // Up/down is assumed when nothing is selected, for example before the game types have
            // loaded or when the server reported none.
            return comboboxBinaryGameType.SelectedItem == null ? BinaryGameType.UpDown : (BinaryGameType)comboboxBinaryGameType.SelectedItem;
        }

        /// <summary>
        /// Checks the stake and the expiration in the UI, sends the open request in the background,
        /// and locks the inputs at once. The inputs are locked so the same order cannot be sent
        /// twice while the request is running.
        /// </summary>
        private void OpenPosition(BinaryPositionType positionType)
        {
            textblockStatus.Text = String.Empty;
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

            var expiration = comboboxExpiration.SelectedItem as ExpirationData;
            if (expiration == null)
            {
                MessageBox.Show(Strings.MSG_WrongValueOfExpiration, Strings.GEN_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Returns at once; the result arrives later through the Dispatcher.
            OpenPosition(_symbolInfo.Symbol, investment, expiration.Period, positionType);

            EnableTradeButton(buttonCall, false);
            EnableTradeButton(buttonPut, false);
            comboboxExpiration.IsEnabled = false;
            comboboxInvestment.IsEnabled = false;
        }

        private void OpenPosition(string symbol, double investment, int period, BinaryPositionType positionType)
        {
            ThreadPool.QueueUserWorkItem((wi) =>
                {
                    try
                    {
                        var positionData = ApplicationController.Instance.OpenBinaryPosition(symbol, investment, period, positionType);
                        this.Dispatcher.Invoke(new Action(() =>
                            {
                                if (positionData != null)
                                {
                                    // Only a successful open saves the game type, stake and
                                    // period; they are restored the next time this symbol's window
                                    // is shown.
                                    ApplicationController.Instance.SetBoLastParams(symbol, GetCurrentBinaryGameType(), investment, period);
                                    _positionId = positionData.Id;
                                    // The id must be stored before this call, because the position
                                    // view fetches the position by _positionId.
                                    SwitchToViewPosition();
                                }
                                else
                                {
                                    // A null result is shown as an off-quotes status. Setting the
                                    // status time makes the tick handler close the window two
                                    // seconds later, because the inputs stay locked.
                                    textblockStatus.Text = Strings.MSG_OffQuotes;
                                    _lastStatusChangeTime = System.DateTime.Now;
                                }
                            }));
                    }
                    catch (Exception ex)
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                            {
                                // Any exception from the request is shown as the status text, and
                                // the window closes two seconds later in the same way.
                                textblockStatus.Text = ex.Message;
                                _lastStatusChangeTime = System.DateTime.Now;
                            }));
                    }
                });
        }

        /// <summary>
        /// The same left button opens Up, Even or Big depending on the game type. The right
        /// button opens the opposite side.
        /// </summary>
        private void buttonCall_Click(object sender, RoutedEventArgs e)
        {
            switch (GetCurrentBinaryGameType())
            {
                case BinaryGameType.UpDown: OpenPosition(BinaryPositionType.Up); break;
                case BinaryGameType.EvenOdd: OpenPosition(BinaryPositionType.Even); break;
                case BinaryGameType.BigSmall: OpenPosition(BinaryPositionType.Big); break;
            }
        }

        /// <summary>
        /// The opposite side of each game type: Down, Odd or Small.
        /// </summary>
        private void buttonPut_Click(object sender, RoutedEventArgs e)
        {
            switch (GetCurrentBinaryGameType())
            {
                case BinaryGameType.UpDown: OpenPosition(BinaryPositionType.Down); break;
                case BinaryGameType.EvenOdd: OpenPosition(BinaryPositionType.Odd); break;
                case BinaryGameType.BigSmall: OpenPosition(BinaryPositionType.Small); break;
            }
        }

        /// <summary>
        /// Renames the two trade buttons to the sides of the chosen game; the click handlers read
        /// the same selection, so labels and positions stay matched.
        /// </summary>
        private void comboboxBinaryGameType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            switch (GetCurrentBinaryGameType())
            {
                case BinaryGameType.UpDown:
                    {
                        buttonCall.Content = Strings.GEN_Up;
                        buttonPut.Content = Strings.GEN_Down;
                        break;
                    }
                case BinaryGameType.EvenOdd:
                    {
                        buttonCall.Content = Strings.GEN_Even;
                        buttonPut.Content = Strings.GEN_Odd;
                        break;
                    }
                case BinaryGameType.BigSmall:
                    {
                        buttonCall.Content = Strings.GEN_Big;
                        buttonPut.Content = Strings.GEN_Small;
                        break;
                    }
                default:
                    {
                        break;
                    }
            }
        }

        /// <summary>
        /// Shows the selected expiration's profit percent, rounded, and recomputes the payout
        /// value. With no selection, only the percent is reset to 0.
        /// </summary>
        private void comboboxExpiration_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var expiration = comboboxExpiration.SelectedItem as ExpirationData;
            if (expiration != null)
            {
                textblockPayoutPercent.Text = expiration.Profit.ToString("N0");
                UpdatePayout();
            }
            else
            {
                textblockPayoutPercent.Text = "0";
            }
        }

        /// <summary>
        /// Also called with null arguments from the expiration loader; the handler uses only the
        /// box text. An unparseable or non-positive stake disables both trade buttons.
        /// </summary>
        private void comboboxInvestment_TextChanged(object sender, TextChangedEventArgs e)
        {
            double investment;
            if (!double.TryParse(comboboxInvestment.Text, out investment) ||
                investment <= 0)
            {
                EnableTradeButton(buttonCall, false);
                EnableTradeButton(buttonPut, false);
            }
            else
            {
                // For this one brand name, only whole multiples of 10 enable trading. Example: 25
                // disables both buttons and 30 enables them.
                if (BrandingController.BrandName == "LANRAVEL")
                {
                    EnableTradeButton(buttonCall, investment % 10 == 0);
                    EnableTradeButton(buttonPut, investment % 10 == 0);
                }
                else
                {
                    EnableTradeButton(buttonCall, true);
                    EnableTradeButton(buttonPut, true);
                }
            }

            UpdatePayout();
        }

        private void ClearStatus()
        {
            textblockStatus.Text = string.Empty;
        }

        /// <summary>
        /// Hides the open panel by collapsing its grid row to zero height, gives the view panel the
        /// remaining space, and then fetches the new position.
        /// </summary>
        private void SwitchToViewPosition()
        {
            rowGridOpenPosition.Height = new GridLength(0);
            gridOpenPosition.Visibility = Visibility.Collapsed;
            rowGridViewPosition.Height = new GridLength(1, GridUnitType.Star);
            gridViewPosition.Visibility = Visibility.Visible;

            InitializePositionInfo();
        }

        /// <summary>
        /// Decides whether a manual close is offered and what it would pay or cost. The result is
        /// shown next to the close button. The method is called on each tick while the position is
        /// open.
        /// </summary>
        private void UpdateCloseNowButtonContent()
        {
            // The freeze applies at both ends of the option's life. Example: a freeze of 10 s on a
            // 60 s option offers closing only from 10 s after open until 10 s before expiry.
            if (_positionInfo.ManualCloseMode != ManualCloseMode.Disabled && _positionInfo.ManualCloseFreezeTime > 0)
            {
                DateTime serverTime = DateTime.UtcNow.AddSeconds(_serverTimeDiff);
                if ((serverTime - _positionInfo.OpenTime).TotalSeconds < _positionInfo.ManualCloseFreezeTime ||
                    (_positionInfo.ExpireTime - serverTime).TotalSeconds < _positionInfo.ManualCloseFreezeTime)
                {
                    buttonClosePosition.Visibility = Visibility.Hidden;
                    textblockWinLoss.Visibility = Visibility.Hidden;

                    return;
                }
            }

            if (_positionInfo.ManualCloseMode == ManualCloseMode.FixedCommission)
            {
                buttonClosePosition.Visibility = Visibility.Visible;
                textblockWinLoss.Visibility = Visibility.Visible;

                // With a fixed commission, closing always costs the same share of the stake.
                // Example: stake 100 at 5% shows a loss of 5.00.
                double closeCommissionValue = _positionInfo.Volume * _positionInfo.ManualCloseCommissionPercent / 100.0;

                buttonClosePosition.IsEnabled = true;
                textblockWinLoss.Text = String.Format("{0}: {1:N2}", Strings.GEN_LOSS, closeCommissionValue);
                textblockWinLoss.Foreground = System.Windows.Media.Brushes.Red;
            }
            else if (_positionInfo.ManualCloseMode == ManualCloseMode.DynamicCommission)
            {
                buttonClosePosition.Visibility = Visibility.Visible;
                textblockWinLoss.Visibility = Visibility.Visible;

                // Their ratio is the fraction of the option's life that has passed, from 0 at open
                // to 1 at expiry.
                double elapsedMilliseconds = (DateTime.UtcNow.AddSeconds(_serverTimeDiff) - _positionInfo.OpenTime).TotalMilliseconds;
                double lifetimeMilliseconds = (_positionInfo.ExpireTime - _positionInfo.OpenTime).TotalMilliseconds;
                double elapsedFraction = elapsedMilliseconds / lifetimeMilliseconds;

                // A draw (null) is handled with the losing side below.
                bool? state = GetPositionWinState();
                if (state == true)
                {
                    // The winner is paid a share of the full profit in proportion to elapsed time,
                    // less the commission. Example: stake 100, profit 80%, halfway through and 5%
                    // commission gives 40 − 5 = 35.
                    double cost = _positionInfo.Volume * _positionInfo.ProfitPercent / 100.0 * elapsedFraction;
                    double closeCommissionValue = _positionInfo.Volume * _positionInfo.ManualCloseCommissionPercent / 100.0;
                    cost -= closeCommissionValue;

                    // When the commission is larger than the profit earned so far, the close is
                    // not offered.
                    if (cost < 0)
                    {
                        buttonClosePosition.IsEnabled = false;
                        textblockWinLoss.Text = String.Empty;
                    }
                    else
                    {
                        buttonClosePosition.IsEnabled = true;
                        textblockWinLoss.Text = String.Format("{0}: {1:N2}", Strings.GEN_WIN, cost);
                        textblockWinLoss.Foreground = System.Windows.Media.Brushes.Green;
                    }
                }
                else
                {
                    // initialLoss is what the client keeps on a loss. Example: stake 100 with
                    // LossPercent 10 gives 90. Halfway through with a 5% fee the cost is 45 + 5 =
                    // 50. This is shown because it is not above 90.
                    double initialLoss = _positionInfo.Volume - _positionInfo.Volume * _positionInfo.LossPercent / 100.0;
                    double cost = initialLoss * elapsedFraction + _positionInfo.Volume * _positionInfo.ManualCloseCommissionPercent / 100.0;
                    // The close is not offered when it would cost more than what the client keeps
                    // at expiry on a loss.
                    if (cost > initialLoss)
                    {
                        buttonClosePosition.IsEnabled = false;
                        textblockWinLoss.Text = String.Empty;
                    }
                    else
                    {
                        buttonClosePosition.IsEnabled = true;
                        textblockWinLoss.Text = String.Format("{0}: {1:N2}", Strings.GEN_LOSS, cost);
                        textblockWinLoss.Foreground = System.Windows.Media.Brushes.Red;
                    }
                }
            }
        }

        /// <summary>
        /// Sets the expected result at expiry for the current price and colours both fields. The
        /// values are relative to the stake: the win shows the profit, while a loss or draw shows
        /// the returned share minus the stake. Example: stake 100 with LossPercent 10 shows -90.00.
        /// </summary>
        private void UpdateProfitContent()
        {
            bool? state = GetPositionWinState();
            if (state == null)
            {
                textblockCurrentPrice.Foreground = System.Windows.Media.Brushes.White;
                textblockPayout.Foreground = System.Windows.Media.Brushes.White;
                textblockPayout.Text = (((_positionInfo.Volume * _positionInfo.DrawPercent / 100.0) - _positionInfo.Volume).ToString("N2"));
            }
            else if (state == true)
            {
                textblockCurrentPrice.Foreground = System.Windows.Media.Brushes.Green;
                textblockPayout.Foreground = System.Windows.Media.Brushes.Green;
                textblockPayout.Text = (_positionInfo.Volume * _positionInfo.ProfitPercent / 100.0).ToString("N2");
            }
            else if (state == false)
            {
                textblockCurrentPrice.Foreground = System.Windows.Media.Brushes.Red;
                textblockPayout.Foreground = System.Windows.Media.Brushes.Red;
                textblockPayout.Text = (((_positionInfo.Volume * _positionInfo.LossPercent / 100.0) - _positionInfo.Volume).ToString("N2"));
            }

        }

        /// <summary>
        /// Fetches the position in the background and fills the view panel. When the timer has been
        /// stopped (expiry or a close request), it waits here until the server reports a close
        /// time.
        /// </summary>
        private void InitializePositionInfo()
        {
            ThreadPool.QueueUserWorkItem((wi) =>
            {
                try
                {
                    _positionInfo = ApplicationController.Instance.GetBinaryPosition(_positionId);
                    // check that the close time exist
                    if (_positionInfo != null && !_refreshTimerUI.IsEnabled)
                    {
                        // Polls every 10 ms with no limit. A null answer while waiting is treated
                        // as a lost connection, which leads to an error box and closing the
                        // window.
                        while (_positionInfo.CloseTime == DateTime.MinValue)
                        {
                            System.Threading.Thread.Sleep(10);
                            _positionInfo = ApplicationController.Instance.GetBinaryPosition(_positionId);
                            if (_positionInfo == null)
                            {
                                throw new Exception(Strings.MSG_ConnectionLost);
                            }
                        }
                    }

                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        if (_positionInfo != null)
                        {
                            string profitString = string.Empty;

                            textblockPosition.Text = _positionId.ToString();
                            textblockPositionType.Text = PositionTypeToString(_positionInfo.PositionType);
                            textblockInvestment.Text = _positionInfo.Volume.ToString("N2");
                            textblockExpiry.Text = _positionInfo.ExpireTime.ToLocalTime().ToString();
                            textblockOpenPrice.Text = _positionInfo.OpenPrice.ToString(_priceFormat);

                            // The progress total is the option's life in whole seconds. It starts
                            // full, and the timer ticks then set the elapsed value.
                            roundProgress.TotalSeconds = (int)(_positionInfo.ExpireTime - _positionInfo.OpenTime).TotalSeconds;
                            roundProgress.CurrentSeconds = roundProgress.TotalSeconds;

                            if (_positionInfo.ManualCloseMode != ManualCloseMode.Disabled)
                            {
                                UpdateCloseNowButtonContent();
                            }

                            // A non-MinValue close time means the position is settled. The
                            // server's profit and close price replace the live values, and the
                            // manual close controls are hidden for good.
                            if (_positionInfo.CloseTime != DateTime.MinValue)
                            {
                                profitString = String.Format("{0:N2}", _positionInfo.Profit);
                                textblockCurrentPrice.Text = _positionInfo.ClosePrice.ToString(_priceFormat);

                                buttonClosePosition.Visibility = Visibility.Hidden;
                                textblockWinLoss.Visibility = Visibility.Hidden;

                                // Zero profit is a draw and keeps the white text; only win and
                                // loss set a colour on the progress text.
                                if (_positionInfo.Profit == 0)
                                {
                                    roundProgress.Text = Strings.GEN_DRAW;
                                    textblockCurrentPrice.Foreground = System.Windows.Media.Brushes.White;
                                }
                                else if (_positionInfo.Profit > 0)
                                {
                                    roundProgress.Text = Strings.GEN_WIN;
                                    roundProgress.TextForeground = System.Windows.Media.Brushes.Green;
                                    textblockCurrentPrice.Foreground = System.Windows.Media.Brushes.Green;
                                }
                                else
                                {
                                    roundProgress.Text = Strings.GEN_LOSS;
                                    roundProgress.TextForeground = System.Windows.Media.Brushes.Red;
                                    textblockCurrentPrice.Foreground = System.Windows.Media.Brushes.Red;
                                }
                            }
                            else
                            {
                                // The position is still open, so the last known tick is shown at
                                // once.
                                TickInfo lastTick = ApplicationController.Instance.ProfitCalculator.GetLastTick(_positionInfo.Symbol);
                                if (lastTick != null)
                                {
                                    UpdatePrice(lastTick.Bid, lastTick.Ask);
                                }
                            }

                            // Empty while the position is open; the timer then fills it through
                            // UpdateProfitContent.
                            textblockPayout.Text = profitString;
                            textblockPayout.Foreground = textblockCurrentPrice.Foreground;
                        }
                        else
                        {
                            // No position came back, so the countdown is emptied.
                            roundProgress.TotalSeconds = 0;
                            roundProgress.CurrentSeconds = 0;
                        }
                    }));
                }
                catch (Exception ex)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            ProcessInitializePositionError(ex);
                        }));
                }
            });
        }

        /// <summary>
        /// Any failure while loading or waiting for the position ends the window after the user
        /// acknowledges the message.
        /// </summary>
        private void ProcessInitializePositionError(Exception ex)
        {
            MessageBox.Show(this,
                ex.Message,
                Strings.GEN_Error,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            this.Close();
        }

        private void buttonClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Asks the server to close the position early. The timer stops first so the countdown and
        /// live prices freeze, and so that InitializePositionInfo waits for the close time after a
        /// successful request.
        /// </summary>
        private void buttonClosePosition_Click(object sender, RoutedEventArgs e)
        {
            if (_positionInfo != null)
            {
                _refreshTimerUI.Stop();
                string errorMessage = null;
                // Disabled so a second click cannot send another request. After a failure, the
                // next tick's UpdateCloseNowButtonContent sets IsEnabled again where the mode
                // allows a close.
                this.buttonClosePosition.IsEnabled = false;
                ThreadPool.QueueUserWorkItem((wi) =>
                {
                    try
                    {
                        // Closes by the trading-platform position id, not the id used by
                        // GetBinaryPosition.
                        ApplicationController.Instance.CloseBinaryPosition(_positionInfo.MTPositionId);
                    }
                    catch (FaultException<ServiceFaultInfo> serviceEx)
                    {
                        // A service fault carries its own detail message, which is shown instead
                        // of the fault's general text.
                        errorMessage = serviceEx.Detail.Message;
                    }
                    catch(Exception generalEx)
                    {
                        errorMessage = generalEx.Message;
                    }
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        if (errorMessage == null)
                        {
                            this.InitializePositionInfo();
                        }
                        else
                        {
                            MessageBox.Show(this,
                                errorMessage,
                                Strings.GEN_Error,
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                            // After a failed close the timer restarts, so the countdown and offers
                            // continue as before.
                            _refreshTimerUI.Start();
                        }
                    }));
                });
            }
        }

        /// <summary>
        /// Judges the open position against _currentPrice. True means winning, false losing, and
        /// null a draw or no position. The big/small and even/odd games never return null.
        /// </summary>
        private bool? GetPositionWinState()
        {
            if (_positionInfo == null)
                return null;

            switch (_positionInfo.PositionType)
            {
                case BinaryPositionType.Up:
                    {
                        // Prices closer than 0.000005 to the open price count as a draw, so
                        // floating-point noise is not treated as a move.
                        if (Math.Abs(_currentPrice - _positionInfo.OpenPrice) < 0.000005)
                            return null;
                        else if (_currentPrice > _positionInfo.OpenPrice)
                            return true;
                        else
                            return false;
                    }
                case BinaryPositionType.Down:
                    {
                        if (Math.Abs(_currentPrice - _positionInfo.OpenPrice) < 0.000005)
                            return null;
                        else if (_currentPrice < _positionInfo.OpenPrice)
                            return true;
                        else
                            return false;
                    }
                case BinaryPositionType.Big:
                    {
                        // Looks at the last shown digit of the price; 5 to 9 is big. Example:
                        // precision 5 and price 1.23457 gives rate 12345.7; the fraction 0.7 times
                        // 10 rounds to 7, which is big. Rounding absorbs floating error such as
                        // 0.69999.
                        double shift = Math.Pow(10, _symbolInfo.Precision - 1);
                        double rate = _currentPrice * shift;
                        int lastDigit = (int)Math.Round((rate - ((int)rate)) * 10) % 10;
                        if (lastDigit >= 5)
                            return true;
                        else
                            return false;
                    }
                case BinaryPositionType.Small:
                    {
                        double shift = Math.Pow(10, _symbolInfo.Precision - 1);
                        double rate = _currentPrice * shift;
                        int lastDigit = (int)Math.Round((rate - ((int)rate)) * 10) % 10;
                        if (lastDigit < 5)
                            return true;
                        else
                            return false;
                    }
                case BinaryPositionType.Even:
                    {
                        // Turns the price into a whole count of the smallest price step and tests
                        // its parity. Example: precision 5 and price 1.23457 gives 123457, which
                        // is odd.
                        double shift = Math.Pow(10, _symbolInfo.Precision);
                        int ratePips = (int)Math.Round(_currentPrice * shift);
                        if (ratePips % 2 == 0)
                            return true;
                        else
                            return false;
                    }
                case BinaryPositionType.Odd:
                    {
                        double shift = Math.Pow(10, _symbolInfo.Precision);
                        int ratePips = (int)Math.Round(_currentPrice * shift);
                        if (ratePips % 2 != 0)
                            return true;
                        else
                            return false;
                    }
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns the localized side name, falling back to the enum name for any other type.
        /// </summary>
        private string PositionTypeToString(BinaryPositionType positionType)
        {
            switch (positionType)
            {
                case BinaryPositionType.Up: return Strings.GEN_Up;
                case BinaryPositionType.Down: return Strings.GEN_Down;
                case BinaryPositionType.Big: return Strings.GEN_Big;
                case BinaryPositionType.Small: return Strings.GEN_Small;
                case BinaryPositionType.Even: return Strings.GEN_Even;
                case BinaryPositionType.Odd: return Strings.GEN_Odd;
                default: return positionType.ToString();
            }
        }
    }
}
