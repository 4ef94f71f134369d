/*
 * Drives a WPF window that either opens a binary option position on one symbol or follows an
 * existing position until it closes and shows the result. The open-mode Show overload loads
 * expirations, investment presets, game types, cached ticks and the server clock offset; the trade
 * buttons then call OpenPosition, whose reply switches the same window into view mode. The
 * overloads that take a position id start directly in view mode. Slow server calls run on
 * thread-pool workers and pass results to the UI thread through Dispatcher.Invoke, while a 500 ms
 * DispatcherTimer reads the shared fields _lastStatusChangeTime, _lastPositionRequestTime,
 * _positionInfo and _serverTimeDiff to auto-close, retry, refresh expirations and count down.
 * Price ticks arrive through the controller's TickReceived event, which Show subscribes and
 * OnClosed removes; stopping the timer marks a position being closed, so ticks and the countdown
 * freeze while the final state is fetched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.ServiceModel;
using System.Threading;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using Xceed.Wpf.Toolkit;
using FxLite.Terminal.Controls;

using TradePlatformAdapter.Objects;

using SelveRo.Proxy;
using SelveRo.Launcher.Localization;
using SelveRo.Launcher.Model;
using SelveRo.Launcher.Controllers;
using SelveRo.Launcher.Controls;

namespace SelveRo.Launcher.Windows
{
    /// <summary>
    /// Interaction logic for BinaryPositionWindow.xaml
    /// </summary>
    public partial class BinaryPositionWindow : Window
    {
        /// <summary>
        /// Id of the position shown. 0 keeps the window in open mode, where RefreshUI_Tick
        /// refreshes expirations. Set by the Show overloads and by InitializePosition.
        /// </summary>
        ulong _positionId;

        /// <summary>
        /// Numeric format string built from the symbol precision, for example F5 for precision 5,
        /// used for every price shown.
        /// </summary>
        string _priceFormat;

        /// <summary>
        /// Last bid received. OpenPosition measures the range offset from it, and
        /// GetPositionWinState judges the position against it.
        /// </summary>
        double _currentPrice;

        /// <summary>
        /// Symbol settings from the controller, or a fallback built in Show. Must be set before
        /// ticks arrive, because the tick handler reads its Symbol.
        /// </summary>
        SymbolInfo _symbolInfo;

        /// <summary>
        /// Server state of the shown position. Null until the first reply is applied, and cleared
        /// again on expiry or after a manual close so that InitializePosition applies the final
        /// state. While it is set, ticks go to the position chart and the timer runs the countdown.
        /// </summary>
        BinaryPositionInfo _positionInfo;

        /// <summary>
        /// Expirations for the Up/Down, Even/Odd and Big/Small game types. Null until
        /// InitializeExpirations finishes, which also keeps RefreshExpirations idle.
        /// </summary>
        ObservableCollection<BinaryExpirationModel> _binaryExpirations;

        /// <summary>
        /// Expirations for the Range game type. Loaded only on the first switch to the range view,
        /// and refreshed only once loaded.
        /// </summary>
        ObservableCollection<BinaryExpirationModel> _rangeExpirations;

        /// <summary>
        /// Seconds by which the server clock runs ahead of local UTC, added to local time wherever
        /// server time is needed. Written by a worker in InitializeTimeSync; stays 0 on API version
        /// 2 or if that request fails.
        /// </summary>
        int _serverTimeDiff;

        /// <summary>
        /// UTC expiry that the countdown compares with DateTime.UtcNow. Taken from the server
        /// ExpireTime, or on API version 2 computed as local now plus the remaining time the server
        /// reports.
        /// </summary>
        DateTime _positionExpireTime;

        /// <summary>
        /// Local time from which the auto-close delay counts. DateTime.MaxValue means no close is
        /// pending. RefreshUI_Tick closes the window once 2 s have passed since this time.
        /// </summary>
        DateTime _lastStatusChangeTime;

        /// <summary>
        /// When the pending position request was sent. DateTime.MaxValue means none is pending.
        /// RefreshUI_Tick resends after more than 2 s, and an applied reply or an error resets it.
        /// </summary>
        DateTime _lastPositionRequestTime;

        /// <summary>
        /// When expirations were last refreshed. Starts at DateTime.MinValue so the first refresh
        /// window of a minute is not skipped.
        /// </summary>
        DateTime _lastExpirationsRefreshTime;

        /// <summary>
        /// Drives all periodic UI work every 500 ms. Its IsEnabled state doubles as a flag: stopped
        /// means the position is expiring or being closed, so ticks are ignored and
        /// InitializePosition waits for the close time.
        /// </summary>
        DispatcherTimer _refreshTimerUI;

        /// <summary>
        /// Brush for the up side and for wins, chosen once by brand in the constructor.
        /// </summary>
        Brush _brushUp;

        /// <summary>
        /// Builds the window in a neutral state before either Show overload fills it. No auto-close
        /// or position retry is armed, the trade buttons stay disabled until expirations arrive,
        /// the game type combo and close button are hidden, and the view-position grid stays hidden
        /// until SwitchToViewPosition.
        /// </summary>
        public BinaryPositionWindow()
        {
            InitializeComponent();

            // MaxValue keeps both timer checks from firing, since now minus MaxValue is negative.
            _lastStatusChangeTime = DateTime.MaxValue;
            _lastPositionRequestTime = DateTime.MaxValue;
            _lastExpirationsRefreshTime = DateTime.MinValue;

            _refreshTimerUI = new DispatcherTimer();
            _refreshTimerUI.Tick += RefreshUI_Tick;
            _refreshTimerUI.Interval = new TimeSpan(0, 0, 0, 0, 500);
            // The timer starts here, before Show. Until Show fills the window its ticks find
            // nothing armed: both pending times are MaxValue, _positionInfo is null, and
            // RefreshExpirations returns while no list is loaded.
            _refreshTimerUI.IsEnabled = true;

            comboboxBinaryGameType.Visibility = Visibility.Collapsed;

            buttonClosePosition.Visibility = Visibility.Collapsed;

            EnableTradeButton(buttonUp, false);
            EnableTradeButton(buttonDown, false);
            EnableTradeButton(buttonBuyRange, false);

            gridViewBinaryPosition.Visibility = Visibility.Hidden;

            // One brand name selects a custom RGB brush; any other brand uses the standard green.
            if (BrandingController.BrandName == "EltaLix")
            {
                // Use custom colors
                _brushUp = new SolidColorBrush(Color.FromRgb(109, 169, 15));
            }
            else
            {
                _brushUp = Brushes.Green;
            }

            // The same brush colours the up and range buy buttons and both payout blocks, so win
            // colouring matches across the window.
            buttonUp.Background = _brushUp;
            buttonBuyRange.Background = _brushUp;

            textblockPayoutPercentOpen.Foreground = _brushUp;
            textblockPayoutValue.Foreground = _brushUp;
            textblockPayoutPercentOpen2.Foreground = _brushUp;
            textblockPayoutValue2.Foreground = _brushUp;
        }

        /// <summary>
        /// Opens the window in open mode for a new position on the symbol; the account appears only
        /// in the title. When disconnected nothing is loaded, the trade buttons stay disabled, and
        /// the status message makes the window close by itself.
        /// </summary>
        public void Show(int account, string symbol)
        {
            Title = String.Format("{0}: {1}", account, Strings.WINDOW_BinaryOptionTrading);
            textblockAsset.Text = symbol;
            _symbolInfo = ApplicationController.Instance.GetSymbolInfo(symbol);
            if (_symbolInfo == null)
            {
                // Fallback when the controller has no settings for the symbol: precision 3 for
                // symbols containing JPY, 5 otherwise.
                _symbolInfo = new SymbolInfo();
                _symbolInfo.Symbol = symbol;
                _symbolInfo.Precision = symbol.Contains("JPY") ? 3 : 5;
                // Multiply turns a price into whole points and PointSize is one point; with
                // precision 5 they are 100000 and 0.00001. Rounding removes floating error left by
                // the division.
                _symbolInfo.Multiply = Math.Pow(10, _symbolInfo.Precision);
                _symbolInfo.PointSize = Math.Round(1d / _symbolInfo.Multiply, _symbolInfo.Precision);
            }
            // 0 selects open mode in RefreshUI_Tick and keeps the position retry idle.
            _positionId = 0;

            _priceFormat = "F" + _symbolInfo.Precision;
            // The min and max price spinners show the symbol precision and step by one point.
            updownPriceMin.FormatString = _priceFormat;
            updownPriceMin.Increment = _symbolInfo.PointSize;
            updownPriceMax.FormatString = _priceFormat;
            updownPriceMax.Increment = _symbolInfo.PointSize;

            // Expirations, game types and the time offset load on workers and may finish in any
            // order. Investment presets and cached ticks load synchronously here.
            if (ApplicationController.Instance.ConnectionStatus == ServerConnectionStatus.Connected)
            {
                InitializeExpirations();
                InitializeInvestment();
                InitializeGameTypes();
                InitializeTickChart();
                InitializeTimeSync();
            }
            else
            {
                textblockStatus.Text = Strings.MSG_ServerDisconnected;
                // Set 2 s ahead, so with the 2 s check in RefreshUI_Tick the window closes about 4
                // s after showing the message.
                _lastStatusChangeTime = DateTime.Now.AddSeconds(2);
            }

            // Subscribed after _symbolInfo is set, because the handler compares against its
            // Symbol; OnClosed removes it.
            ApplicationController.Instance.TickReceived += ApplicationController_TickReceived;

            Show();
        }

        /// <summary>
        /// Opens the window in view mode for an existing position. Expirations, investment and game
        /// types are never loaded, so only the position grid and chart 3 are used.
        /// </summary>
        public void Show(ulong account, string symbol, ulong positionId)
        {
            Title = String.Format("{0}: {1}", account, Strings.WINDOW_BinaryOptionTrading);
            textblockAsset.Text = symbol;
            _symbolInfo = ApplicationController.Instance.GetSymbolInfo(symbol);
            if (_symbolInfo == null)
            {
                _symbolInfo = new SymbolInfo();
                _symbolInfo.Symbol = symbol;
                _symbolInfo.Precision = symbol.Contains("JPY") ? 3 : 5;
                _symbolInfo.Multiply = Math.Pow(10, _symbolInfo.Precision);
                _symbolInfo.PointSize = Math.Round(1d / _symbolInfo.Multiply, _symbolInfo.Precision);
            }
            _positionId = positionId;

            _priceFormat = "F" + _symbolInfo.Precision;

            // The view is switched and chart 3 seeded from cached ticks before the position
            // request is queued.
            SwitchToViewPosition(positionId);
            InitializeTickChartPosition();

            if (ApplicationController.Instance.ConnectionStatus == ServerConnectionStatus.Connected)
            {
                InitializeTimeSync();
                // Arms the 2 s retry in RefreshUI_Tick until a reply is applied. When disconnected
                // no request is sent, and the window closes about 4 s later.
                InitializePosition(positionId);
            }
            else
            {
                textblockStatus.Text = Strings.MSG_ServerDisconnected;
                _lastStatusChangeTime = DateTime.Now.AddSeconds(2);
            }

            ApplicationController.Instance.TickReceived += ApplicationController_TickReceived;

            Show();
        }

        /// <summary>
        /// Modal twin of the view-mode Show overload. Returns the base ShowDialog result once the
        /// window closes.
        /// </summary>
        public bool? ShowDialog(ulong account, string symbol, ulong positionId)
        {
            Title = String.Format("{0}: {1}", account, Strings.WINDOW_BinaryOptionTrading);
            textblockAsset.Text = symbol;
            _symbolInfo = ApplicationController.Instance.GetSymbolInfo(symbol);
            if (_symbolInfo == null)
            {
                _symbolInfo = new SymbolInfo();
                _symbolInfo.Symbol = symbol;
                _symbolInfo.Precision = symbol.Contains("JPY") ? 3 : 5;
                _symbolInfo.Multiply = Math.Pow(10, _symbolInfo.Precision);
                _symbolInfo.PointSize = Math.Round(1d / _symbolInfo.Multiply, _symbolInfo.Precision);
            }
            _positionId = positionId;

            _priceFormat = "F" + _symbolInfo.Precision;

            SwitchToViewPosition(positionId);
            InitializeTickChartPosition();

            if (ApplicationController.Instance.ConnectionStatus == ServerConnectionStatus.Connected)
            {
                InitializeTimeSync();
                InitializePosition(positionId);
            }
            else
            {
                textblockStatus.Text = Strings.MSG_ServerDisconnected;
                _lastStatusChangeTime = DateTime.Now.AddSeconds(2);
            }

            ApplicationController.Instance.TickReceived += ApplicationController_TickReceived;

            return base.ShowDialog();
        }

        /// <summary>
        /// Stops the timer so no further auto-close, polling or countdown runs. Unsubscribes so the
        /// controller's event no longer holds a reference to this window.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            _refreshTimerUI.Stop();
            ApplicationController.Instance.TickReceived -= ApplicationController_TickReceived;
        }

        /// <summary>
        /// Runs every 500 ms on the UI thread. Each tick checks, in order, the auto-close delay,
        /// the position retry, the expiration refresh in open mode, and the countdown of a shown
        /// position.
        /// </summary>
        private void RefreshUI_Tick(object sender, EventArgs e)
        {
            DateTime dtNow = DateTime.Now;

            // Auto close window on error
            if ((dtNow - _lastStatusChangeTime).TotalMilliseconds >= 2000)
            {
                // Reset before Close so the close is attempted once.
                _lastStatusChangeTime = DateTime.MaxValue;
                Close();
            }

            // Auto refresh position
            TimeSpan tsReq = dtNow - _lastPositionRequestTime;
            // A request older than 2 s with no applied reply is sent again. InitializePosition
            // rearms the time, so retries repeat about every 2 s until one is applied.
            if (tsReq.TotalSeconds > 2)
            {
                InitializePosition(_positionId);
            }

            // Auto refresh expirations
            if (_positionId == 0)
            {
                // Second of the minute on the server clock. Example: local 12:00:58 with the
                // server 3 s ahead gives second 1.
                int currentSecond = dtNow.AddSeconds(_serverTimeDiff).Second;

                // Refreshes only within seconds 1 to 8 of each server minute and more than 5 s
                // apart, so one or two refreshes happen per minute. For example, a refresh at
                // second 1.0 allows another at about second 6.5, and then none until the next
                // minute.
                if (currentSecond > 0 && currentSecond < 9)
                {
                    TimeSpan tsExp = dtNow - _lastExpirationsRefreshTime;

                    if (tsExp.TotalSeconds > 5)
                    {
                        _lastExpirationsRefreshTime = dtNow;
                        RefreshExpirations();
                    }
                }
            }

            // Refresh position timer
            if (_positionInfo != null)
            {
                // Whole seconds left on the server clock: expiry minus local UTC, truncated, minus
                // the offset. Example: expiry at 12:01:00, local UTC 12:00:30 and the server 3 s
                // ahead give 30 - 3 = 27.
                int timeToExpire = (int)(_positionExpireTime - DateTime.UtcNow).TotalSeconds;
                timeToExpire -= _serverTimeDiff;

                if (timeToExpire >= 0)
                {
                    // The ring shows elapsed seconds, from 0 at open to TotalSeconds at expiry.
                    roundProgress.CurrentSeconds = roundProgress.TotalSeconds - timeToExpire;

                    UpdateCloseNowButtonContent();

                    UpdateProfitContent();
                }
                else
                {
                    // Expired. Stopping the timer makes InitializePosition wait for the close
                    // time, and clearing _positionInfo lets its gate apply that final reply. From
                    // here on the tick handler also ignores ticks.
                    _refreshTimerUI.Stop();
                    _positionInfo = null;
                    InitializePosition(_positionId);
                    // The live payout and price are blanked until the closed state fills them.
                    textblockPayout.Text = String.Empty;
                    textblockCurrentPrice.Text = String.Empty;
                }
            }
        }

        #region Initialize

        /// <summary>
        /// Fetches the binary expirations on a worker. On the UI thread it then binds them, selects
        /// the first, enables investment and the three trade buttons, and reselects the period last
        /// used on this symbol if it is still offered.
        /// </summary>
        void InitializeExpirations()
        {
            ThreadPool.QueueUserWorkItem(wi =>
            {
                try
                {
                    BinaryExpirationInfo[] expirations = ApplicationController.Instance.GetBinaryExpirations(_symbolInfo.Symbol);

                    // Invoke blocks the worker until the UI update is done.
                    Dispatcher.Invoke(new Action(() =>
                    {
                        _binaryExpirations = new ObservableCollection<BinaryExpirationModel>(expirations.Select(exp =>
                            {
                                return new BinaryExpirationModel(exp);
                            }));

                        comboboxExpiration.ItemsSource = _binaryExpirations;
                        comboboxExpiration.SelectedIndex = 0;
                        comboboxInvestment.IsEnabled = true;
                        EnableTradeButton(buttonUp, true);
                        EnableTradeButton(buttonDown, true);
                        EnableTradeButton(buttonBuyRange, true);

                        var boParams = ApplicationController.Instance.GetBoLastParams(_symbolInfo.Symbol);
                        if (boParams != null)
                        {
                            // Matched by period in seconds. When the last period is gone, the
                            // first entry stays selected.
                            var bem = _binaryExpirations.FirstOrDefault(exp => exp.PeriodSeconds == boParams.Period);
                            if (bem != null) comboboxExpiration.SelectedItem = bem;
                        }
                    }));
                }
                catch (Exception e)
                {
                    // Errors are shown asynchronously and only while the window is loaded, so a
                    // window closed in the meantime gets no box.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (IsLoaded)
                            System.Windows.MessageBox.Show(this, e.Message, Strings.GEN_Error, System.Windows.MessageBoxButton.OK, MessageBoxImage.Error);
                    }));
                }
            });
        }

        /// <summary>
        /// Replaces the expiration list with range expirations. The current period is read and the
        /// combo cleared on the UI thread first; then the list is fetched on a worker and bound,
        /// keeping the same period when the range list has it and the first entry otherwise.
        /// </summary>
        void InitializeRangeExpirations()
        {
            int prevSelectedPeriod = 0;
            if (comboboxExpiration.SelectedItem != null)
            {
                prevSelectedPeriod = (comboboxExpiration.SelectedItem as BinaryExpirationModel).PeriodSeconds;
            }

            // Selection is cleared before the source, so no stale binary item stays selected while
            // the worker runs.
            comboboxExpiration.SelectedItem = null;
            comboboxExpiration.ItemsSource = null;

            ThreadPool.QueueUserWorkItem(wi =>
            {
                try
                {
                    BinaryRangeExpirationInfo[] expirations = ApplicationController.Instance.GetBinaryRangeExpirations(_symbolInfo.Symbol);

                    Dispatcher.Invoke(new Action(() =>
                    {
                         _rangeExpirations = new ObservableCollection<BinaryExpirationModel>(expirations.Select(exp =>
                            {
                                return new BinaryExpirationModel(exp);
                            }));

                        comboboxExpiration.ItemsSource = _rangeExpirations;
                        comboboxExpiration.SelectedIndex = 0;
                        comboboxInvestment.IsEnabled = true;
                        EnableTradeButton(buttonUp, true);
                        EnableTradeButton(buttonDown, true);
                        EnableTradeButton(buttonBuyRange, true);

                        // prevSelectedPeriod was captured before the combo was cleared; when no
                        // range expiration has it, the first entry set just above stays selected.
                        var bem = _rangeExpirations.FirstOrDefault(exp => exp.PeriodSeconds == prevSelectedPeriod);
                        if (bem != null) comboboxExpiration.SelectedItem = bem;
                    }));
                }
                catch (Exception e)
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (IsLoaded)
                            System.Windows.MessageBox.Show(this, e.Message, Strings.GEN_Error, System.Windows.MessageBoxButton.OK, MessageBoxImage.Error);
                    }));
                }
            });
        }

        /// <summary>
        /// Merges fresh server expirations into the bound collections in place, so existing items
        /// keep their identity and the combo keeps its selection where the period still exists.
        /// Does nothing until the binary list is loaded.
        /// </summary>
        void RefreshExpirations()
        {
            if (_binaryExpirations == null)
            {
                return;
            }

            ThreadPool.QueueUserWorkItem(wi =>
            {
                try
                {
                    BinaryExpirationInfo[] binaryExpirations = ApplicationController.Instance.GetBinaryExpirations(_symbolInfo.Symbol);
                    BinaryRangeExpirationInfo[] rangeExpirations = null;

                    // Read on the worker. The range list is fetched only if the range view has
                    // been opened before.
                    if (_rangeExpirations != null)
                    {
                        rangeExpirations = ApplicationController.Instance.GetBinaryRangeExpirations(_symbolInfo.Symbol);
                    }

                    Dispatcher.Invoke(new Action(() =>
                    {
                        if (binaryExpirations != null)
                        {
                            var listApiExpirations = binaryExpirations.ToList();

                            // Iterates a copy because items are removed from the live collection
                            // inside the loop.
                            foreach (BinaryExpirationModel expirationModel in _binaryExpirations.ToArray())
                            {
                                BinaryExpirationInfo apiExpiration = listApiExpirations.FirstOrDefault(exp =>
                                    {
                                        return exp.PeriodSeconds == expirationModel.PeriodSeconds;
                                    });

                                // A period the server no longer offers is removed. If that removed
                                // the selected item, the first entry is selected so the combo is
                                // not left empty.
                                if (apiExpiration == null)
                                {
                                    _binaryExpirations.Remove(expirationModel);

                                    if (comboboxExpiration.SelectedItem == null)
                                    {
                                        comboboxExpiration.SelectedIndex = 0;
                                    }
                                }
                                else
                                {
                                    // Matched entries are updated in place and removed from the
                                    // server list, so whatever remains afterwards is new.
                                    expirationModel.Update(apiExpiration);
                                    listApiExpirations.Remove(apiExpiration);
                                }
                            }

                            if (listApiExpirations.Count > 0)
                            {
                                // New periods go to the top in server order: reversing, then
                                // inserting each at 0, turns server list [A, B] into A, B ahead of
                                // the old items.
                                listApiExpirations.Reverse();
                                foreach (var apiExp in listApiExpirations)
                                {
                                    _binaryExpirations.Insert(0, new BinaryExpirationModel(apiExp));
                                }
                            }
                        }

                        if (rangeExpirations != null)
                        {
                            var listApiRangeExpirations = rangeExpirations.ToList();

                            foreach (BinaryExpirationModel expirationModel in _rangeExpirations.ToArray())
                            {
                                BinaryRangeExpirationInfo apiExpiration = listApiRangeExpirations.FirstOrDefault(exp =>
                                {
                                    return exp.PeriodSeconds == expirationModel.PeriodSeconds;
                                });

                                if (apiExpiration == null)
                                {
                                    _rangeExpirations.Remove(expirationModel);

                                    if (comboboxExpiration.SelectedItem == null)
                                    {
                                        comboboxExpiration.SelectedIndex = 0;
                                    }
                                }
                                else
                                {
                                    expirationModel.Update(apiExpiration);
                                    listApiRangeExpirations.Remove(apiExpiration);
                                }
                            }

                            if (listApiRangeExpirations.Count > 0)
                            {
                                listApiRangeExpirations.Reverse();
                                foreach (var apiExp in listApiRangeExpirations)
                                {
                                    _rangeExpirations.Insert(0, new BinaryExpirationModel(apiExp));
                                }
                            }
                        }

                        // Called directly so the payout and range lines follow updated profits
                        // even when the selection itself did not change.
                        comboboxExpiration_SelectionChanged(null, null);
                    }));
                }
                catch (Exception e)
                {
                }
            });
        }

        /// <summary>
        /// Fills the investment combo with the brand's preset amounts and restores the amount last
        /// used on this symbol as editable text.
        /// </summary>
        void InitializeInvestment()
        {
            comboboxInvestment.ItemsSource = BrandingController.PredefinedInvestments;

            var lastParams = ApplicationController.Instance.GetBoLastParams(_symbolInfo.Symbol);
            if (lastParams != null)
            {
                comboboxInvestment.Text = lastParams.Investment.ToString();
            }
        }

        /// <summary>
        /// Sets _serverTimeDiff on a worker. On API version 2 the offset is 0, because expiry there
        /// is derived from a remaining time measured against the local clock. Any error leaves the
        /// offset unchanged.
        /// </summary>
        void InitializeTimeSync()
        {
            ThreadPool.QueueUserWorkItem(wi =>
            {
                try
                {
                    if (ApplicationController.Instance.ApiVersion >= 2)
                    {
                        _serverTimeDiff = 0;
                    }
                    else
                    {
                        // Local UTC is read just before and after the request so that half the
                        // round trip can be credited to the reply's travel.
                        DateTime utcBeforeReq = DateTime.UtcNow;
                        ServerInfo serverInfo = ApplicationController.Instance.GetServerInfo();
                        DateTime utcAfterReq = DateTime.UtcNow;

                        TimeSpan quotesDelay = TimeSpan.FromTicks((utcAfterReq - utcBeforeReq).Ticks / 2);
                        // The server offset in seconds equals server UTC minus local UTC after the
                        // reply, plus half the round trip, by which the server clock has moved on
                        // since it was read. For example, a server time 3 s ahead with a 0.4 s
                        // round trip gives 3 + 0.2, which rounds to 3.
                        _serverTimeDiff = (int)Math.Round((serverInfo.Time.AddHours(-serverInfo.TimeZone) - utcAfterReq).TotalSeconds + quotesDelay.TotalSeconds);
                    }
                }
                catch (Exception e)
                {
                }
            });
        }

        /// <summary>
        /// Asks the server which position types the symbol supports and lists one game type per
        /// supported family, in a fixed order: Up/Down, Big/Small, Even/Odd, Range. Only the first
        /// type of each pair is checked.
        /// </summary>
        void InitializeGameTypes()
        {
            ThreadPool.QueueUserWorkItem(wi =>
            {
                try
                {
                    BinaryPositionType[] positionTypes = ApplicationController.Instance.GetBinaryPositionTypes(_symbolInfo.Symbol);

                    Dispatcher.Invoke(new Action(() =>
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
                            if (positionTypes.Contains(BinaryPositionType.Range))
                            {
                                comboboxBinaryGameType.Items.Add(BinaryGameType.Range);
                            }

                            // The first type is selected, then the last-used game type for the
                            // symbol is tried. With no types listed the selection stays null, and
                            // GetCurrentBinaryGameType falls back to UpDown.
                            if (comboboxBinaryGameType.Items.Count > 0)
                            {
                                comboboxBinaryGameType.SelectedIndex = 0;

                                var lastParams = ApplicationController.Instance.GetBoLastParams(_symbolInfo.Symbol);
                                if (lastParams != null)
                                {
                                    comboboxBinaryGameType.SelectedItem = lastParams.GameType;
                                }

                                // The combo appears only when there is a choice. With one type it
                                // stays collapsed but selected.
                                if (comboboxBinaryGameType.Items.Count > 1)
                                {
                                    comboboxBinaryGameType.Visibility = Visibility.Visible;
                                }
                            }
                        }
                    }));
                }
                catch (Exception e)
                {
                }
            });
        }

        /// <summary>
        /// Sets the precision of all three charts, then seeds the up/down chart and the range chart
        /// with the symbol's cached ticks.
        /// </summary>
        void InitializeTickChart()
        {
            tickChart1.ValuesPrecision = _symbolInfo.Precision;
            tickChart2.ValuesPrecision = _symbolInfo.Precision;
            tickChart3.ValuesPrecision = _symbolInfo.Precision;

            List<TickEventArgs> ticks = ApplicationController.Instance.TicksCache.GetTicks(_symbolInfo.Symbol);

            if (ticks != null)
            {
                foreach (TickEventArgs tick in ticks)
                {
                    // Add to chart
                    tickChart1.AddValue(tick.Bid, tick.Ask);
                    tickChart2.AddValue(tick.Bid, tick.Ask);
                }

                // The axis is rescaled only when the cache holds more ticks than the chart keeps.
                if (ticks.Count > tickChart1.MaxValuesCount)
                {
                    tickChart1.AdjustAxis();
                }
                if (ticks.Count > tickChart2.MaxValuesCount)
                {
                    tickChart2.AdjustAxis();
                }
            }
        }

        /// <summary>
        /// Seeds chart 3, which follows an opened position, from the cached ticks. Called when a
        /// view-mode window opens and after a successful open.
        /// </summary>
        void InitializeTickChartPosition()
        {
            tickChart3.ValuesPrecision = _symbolInfo.Precision;

            List<TickEventArgs> ticks = ApplicationController.Instance.TicksCache.GetTicks(_symbolInfo.Symbol);

            if (ticks != null)
            {
                foreach (TickEventArgs tick in ticks)
                {
                    // Add to chart
                    tickChart3.AddValue(tick.Bid, tick.Ask);
                }

                if (ticks.Count > tickChart3.MaxValuesCount)
                {
                    tickChart3.AdjustAxis();
                }
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Receives ticks for every symbol. Only this symbol's ticks pass, and none while the timer
        /// is stopped, so the display stays on the last price while the final state is fetched.
        /// </summary>
        void ApplicationController_TickReceived(object sender, TickEventArgs e)
        {
            if (_symbolInfo.Symbol == e.Symbol && _refreshTimerUI.IsEnabled)
            {
                UpdatePrice(e.Bid, e.Ask);
            }
        }

        /// <summary>
        /// The bid becomes _currentPrice, which the win checks and the range offset use; the ask
        /// reaches only the charts.
        /// </summary>
        void UpdatePrice(double bid, double ask)
        {
            _currentPrice = bid;

            // No position yet, so ticks feed the two open-mode charts.
            if (_positionInfo == null)
            {
                // Add to chart
                tickChart1.AddValue(bid, ask);
                tickChart2.AddValue(bid, ask);

                if (GetCurrentBinaryGameType() == BinaryGameType.Range)
                {
                    // Range lines start at 0 and are placed around the price once, on the first
                    // tick that finds them unset. The lines exist here because the range game type
                    // is shown only after SwitchToRangeView has created them.
                    if (tickChart2.HorizontalLines[0].Value == 0)
                    {
                        InitializeRangeValues();
                    }
                }
            }
            else if (_positionInfo.CloseTime == DateTime.MinValue)
            {
                // Add to chart
                tickChart3.AddValue(bid, ask);

                // Only an open position updates the price text. After the close, the close price
                // set by InitializePosition stays.
                textblockCurrentPrice.Text = _currentPrice.ToString(_priceFormat);
            }
        }

        #endregion

        #region Widgets Changes

        /// <summary>
        /// Enables or disables a trade button and greys its text when it is disabled.
        /// </summary>
        void EnableTradeButton(Button button, bool enabled)
        {
            button.IsEnabled = enabled;
            button.Foreground = enabled ? Brushes.White : Brushes.Gray;
        }

        /// <summary>
        /// Falls back to UpDown while nothing is selected, such as before game types arrive or when
        /// the server lists none.
        /// </summary>
        BinaryGameType GetCurrentBinaryGameType()
        {
            if (comboboxBinaryGameType.SelectedItem == null)
            {
                return BinaryGameType.UpDown;
            }

            return (BinaryGameType)comboboxBinaryGameType.SelectedItem;
        }

        /// <summary>
        /// Shows the range input grid. On first use it adds the min and max lines to chart 2 at
        /// indexes 0 and 1, which every other range method relies on. It places the lines around
        /// the price if they are still unset, and binds the range expirations, loading them on
        /// first use and otherwise keeping the current period.
        /// </summary>
        void SwitchToRangeView()
        {
            gridOpenBinaryPosition.Visibility = Visibility.Hidden;
            gridOpenRangeBinaryPosition.Visibility = Visibility.Visible;

            if (tickChart2.HorizontalLines.Count == 0)
            {
                TickChart.HorizontalLine minLine = new TickChart.HorizontalLine()
                {
                    ShowAlways = true,
                    Stroke = Brushes.LightGreen,
                    StrokeThickness = 1,
                    Value = 0,
                    ValueFontSize = 12,
                    ValueDrawStyle = TickChart.HorizontalLineValueDrawStyle.BelowLineAtRight,
                    Header = Strings.GEN_Range + ": " + Strings.GEN_MinPrice,
                    HeaderFontSize = 12,
                    HeaderDrawStyle = TickChart.HorizontalLineHeaderDrawStyle.BelowLineAtLeft,
                };
                TickChart.HorizontalLine maxLine = new TickChart.HorizontalLine()
                {
                    ShowAlways = true,
                    Stroke = Brushes.LightGreen,
                    StrokeThickness = 1,
                    Value = 0,
                    ValueFontSize = 12,
                    ValueDrawStyle = TickChart.HorizontalLineValueDrawStyle.AboveLineAtRight,
                    Header = Strings.GEN_Range + ": " + Strings.GEN_MaxPrice,
                    HeaderFontSize = 12,
                    HeaderDrawStyle = TickChart.HorizontalLineHeaderDrawStyle.AboveLineAtLeft,
                };

                tickChart2.HorizontalLines.Add(minLine);
                tickChart2.HorizontalLines.Add(maxLine);

            }

            // A min line value of 0 means the lines were never placed.
            if (tickChart2.HorizontalLines[0].Value == 0)
            {
                InitializeRangeValues();
            }

            if (_rangeExpirations == null)
            {
                InitializeRangeExpirations();
            }
            else
            {
                // The period selected in the binary list carries over; if the range list lacks it,
                // the first entry is chosen.
                int prevSelectedPeriod = 0;
                if (comboboxExpiration.SelectedItem != null)
                {
                    prevSelectedPeriod = (comboboxExpiration.SelectedItem as BinaryExpirationModel).PeriodSeconds;
                }

                comboboxExpiration.ItemsSource = _rangeExpirations;
                var bem = _rangeExpirations.FirstOrDefault(exp => exp.PeriodSeconds == prevSelectedPeriod);
                if (bem != null)
                {
                    comboboxExpiration.SelectedItem = bem;
                }
                else
                {
                    comboboxExpiration.SelectedIndex = 0;
                }
            }
        }

        /// <summary>
        /// Places the range 5 to 15 points above the chart's MaxValue, and does nothing while the
        /// chart has no positive value. Example with precision 5 and 1.20000: max 1.20015 and min
        /// 1.20005, a 10-point range 5 points above.
        /// </summary>
        void InitializeRangeValues()
        {
            double price = tickChart2.MaxValue;
            if (price > 0)
            {
                updownPriceMax.Value = price + _symbolInfo.PointSize * 15;
                updownPriceMin.Value = price + _symbolInfo.PointSize * 5; 
                // The max handler returned early while min was still empty.
                updownPriceMax_ValueChanged(null, null);
            }
        }

        /// <summary>
        /// Shows the up/down grid and binds the binary expirations, loading them on first use and
        /// otherwise keeping the selected period, as SwitchToRangeView does for ranges.
        /// </summary>
        void SwitchToUpDownView()
        {
            gridOpenBinaryPosition.Visibility = Visibility.Visible;
            gridOpenRangeBinaryPosition.Visibility = Visibility.Hidden;

            if (_binaryExpirations == null)
            {
                InitializeExpirations();
            }
            else
            {
                int prevSelectedPeriod = 0;
                if (comboboxExpiration.SelectedItem != null)
                {
                    prevSelectedPeriod = (comboboxExpiration.SelectedItem as BinaryExpirationModel).PeriodSeconds;
                }

                comboboxExpiration.ItemsSource = _binaryExpirations;
                var bem = _binaryExpirations.FirstOrDefault(exp => exp.PeriodSeconds == prevSelectedPeriod);
                if (bem != null)
                {
                    comboboxExpiration.SelectedItem = bem;
                }
                else
                {
                    comboboxExpiration.SelectedIndex = 0;
                }
            }
        }

        /// <summary>
        /// Hides both open grids and all open-mode inputs and shows the position grid. The window
        /// stays in this mode until it closes.
        /// </summary>
        void SwitchToViewPosition(ulong positionId)
        {
            gridOpenBinaryPosition.Visibility = Visibility.Hidden;
            gridOpenRangeBinaryPosition.Visibility = Visibility.Hidden;
            gridViewBinaryPosition.Visibility = Visibility.Visible;

            comboboxBinaryGameType.Visibility = Visibility.Collapsed;

            textblockInvestment.Visibility = Visibility.Collapsed;
            comboboxInvestment.Visibility = Visibility.Collapsed;
            textblockExpiry.Visibility = Visibility.Collapsed;
            comboboxExpiration.Visibility = Visibility.Collapsed;
        }

        #endregion

        #region Input Handlers

        /// <summary>
        /// Relabels the two trade buttons for the chosen game type and switches the input grid.
        /// Range uses its own buy button, so these labels are left alone.
        /// </summary>
        private void comboboxBinaryGameType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            switch (GetCurrentBinaryGameType())
            {
                case BinaryGameType.UpDown:
                    buttonUp.Content = Strings.GEN_Up;
                    buttonDown.Content = Strings.GEN_Down;
                    SwitchToUpDownView();
                    break;
                case BinaryGameType.EvenOdd:
                    buttonUp.Content = Strings.GEN_Even;
                    buttonDown.Content = Strings.GEN_Odd;
                    SwitchToUpDownView();
                    break;
                case BinaryGameType.BigSmall:
                    buttonUp.Content = Strings.GEN_Big;
                    buttonDown.Content = Strings.GEN_Small;
                    SwitchToUpDownView();
                    break;
                case BinaryGameType.Range:
                    SwitchToRangeView();
                    break;
            }
        }

        /// <summary>
        /// Enables the three trade buttons only for text that parses as a positive number in the
        /// current culture, then refreshes the payout.
        /// </summary>
        private void comboboxInvestment_TextChanged(object sender, TextChangedEventArgs e)
        {
            double investment;
            if (!double.TryParse(comboboxInvestment.Text, out investment) || investment <= 0)
            {
                EnableTradeButton(buttonUp, false);
                EnableTradeButton(buttonDown, false);
                EnableTradeButton(buttonBuyRange, false);
            }
            else
            {
                EnableTradeButton(buttonUp, true);
                EnableTradeButton(buttonDown, true);
                EnableTradeButton(buttonBuyRange, true);
            }

            UpdatePayout();
        }

        /// <summary>
        /// Refreshes the payout for the new expiration; RefreshExpirations also calls it with null
        /// arguments. Range expirations are bound only after SwitchToRangeView has created the two
        /// chart lines, so indexes 0 and 1 exist here.
        /// </summary>
        private void comboboxExpiration_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var exp = comboboxExpiration.SelectedItem as BinaryExpirationModel;
            if (exp != null)
            {
                if (exp.ExpirationType == BinaryExpirationType.Range)
                {
                    // Payout is calculated when price is changed
                    updownPriceMin_ValueChanged(null, null);

                    // RangeMin and RangeMax both 0 mean a zero-width range, a single predicted
                    // price. The max line is relabelled and the min line's labels are hidden;
                    // otherwise both lines get their range labels back.
                    if (exp.RangeExpiration.RangeMin == 0 && exp.RangeExpiration.RangeMax == 0)
                    {
                        tickChart2.HorizontalLines[1].Header = Strings.GEN_PredictedPrice;
                        tickChart2.HorizontalLines[0].ValueDrawStyle = TickChart.HorizontalLineValueDrawStyle.None;
                        tickChart2.HorizontalLines[0].HeaderDrawStyle = TickChart.HorizontalLineHeaderDrawStyle.None;
                    }
                    else
                    {
                        tickChart2.HorizontalLines[1].Header = Strings.GEN_Range + ": " + Strings.GEN_MaxPrice;
                        tickChart2.HorizontalLines[0].ValueDrawStyle = TickChart.HorizontalLineValueDrawStyle.BelowLineAtRight;
                        tickChart2.HorizontalLines[0].HeaderDrawStyle = TickChart.HorizontalLineHeaderDrawStyle.BelowLineAtLeft;
                    }

                    // Forces the chart to re-measure so the changed labels are drawn.
                    tickChart2.InvalidateMeasure();
                }

                UpdatePayout();
            }
            else
            {
                // With no expiration selected the percent shows 0, and the payout value is left as
                // it was.
                textblockPayoutPercent.Text = "0";
                textblockPayoutPercent2.Text = "0";
            }
        }

        /// <summary>
        /// Shows the payout percent and the total returned on a win. Example: 100 invested at 80%
        /// shows 80 and 180.00. An invalid or non-positive investment shows a dash and leaves the
        /// percent as it was.
        /// </summary>
        void UpdatePayout()
        {
            double investment;
            if (double.TryParse(comboboxInvestment.Text, out investment) && investment > 0)
            {
                BinaryExpirationModel expirationModel = comboboxExpiration.SelectedItem as BinaryExpirationModel;
                // With no expiration selected the percent is 0, so the shown payout equals the
                // investment.
                double payoutPercent = expirationModel != null ? GetPayoutPercent(expirationModel) : 0;
                textblockPayoutPercent.Text = payoutPercent.ToString("N0");
                textblockPayoutPercent2.Text = textblockPayoutPercent.Text;
                textblockPayoutValue.Text = (investment * (1 + payoutPercent / 100)).ToString("N2");
                textblockPayoutValue2.Text = textblockPayoutValue.Text;
            }
            else
            {
                textblockPayoutValue.Text = "-";
                textblockPayoutValue2.Text = textblockPayoutValue.Text;
            }
        }

        /// <summary>
        /// Returns the payout percent for an expiration. Binary expirations return their Profit.
        /// Range expirations interpolate between the payouts at the narrowest and widest allowed
        /// width. Any other type returns 0.
        /// </summary>
        int GetPayoutPercent(BinaryExpirationModel expirationModel)
        {
            if (expirationModel.ExpirationType == BinaryExpirationType.Binary)
            {
                return expirationModel.BinaryExpiration.Profit;
            }
            else if (expirationModel.ExpirationType == BinaryExpirationType.Range)
            {
                if (updownPriceMin.Value == null || updownPriceMax.Value == null)
                {
                    return 0;
                }

                // Prices become whole points before subtracting, so floating error does not shift
                // the width. Example with precision 5: 1.20015 and 1.20005 give 120015 - 120005 =
                // 10 points.
                int rangePriceMin = (int)Math.Round(updownPriceMin.Value.Value * _symbolInfo.Multiply);
                int rangePriceMax = (int)Math.Round(updownPriceMax.Value.Value * _symbolInfo.Multiply);

                int range = rangePriceMax - rangePriceMin;

                // An inverted range, or one outside the expiration's allowed width, pays 0.
                if (range < 0 || range < expirationModel.RangeExpiration.RangeMin || range > expirationModel.RangeExpiration.RangeMax)
                {
                    return 0;
                }

                // Equal limits allow a single width, which also keeps the division below from
                // dividing by zero.
                if (expirationModel.RangeExpiration.RangeMax == expirationModel.RangeExpiration.RangeMin)
                {
                    return expirationModel.RangeExpiration.PayoutRangeMin;
                }

                // Linear from PayoutRangeMin at RangeMin to PayoutRangeMax at RangeMax. Example:
                // widths 10 to 50 points paying 300 to 100 give k = 200 / 40 = 5, so a 20-point
                // range pays 300 - 5 * 10 = 250.
                double k = (double)(expirationModel.RangeExpiration.PayoutRangeMin - expirationModel.RangeExpiration.PayoutRangeMax) / (expirationModel.RangeExpiration.RangeMax - expirationModel.RangeExpiration.RangeMin);
                double profit = expirationModel.RangeExpiration.PayoutRangeMin - k * (range - expirationModel.RangeExpiration.RangeMin);
                
                return (int)Math.Round(profit, 0);
            }

            return 0;
        }

        /// <summary>
        /// Maps the first button to the up-side position type of the current game. Range is not
        /// handled here.
        /// </summary>
        private void buttonUp_Click(object sender, RoutedEventArgs e)
        {
            switch (GetCurrentBinaryGameType())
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

        /// <summary>
        /// Maps the second button to the opposite position type of the current game.
        /// </summary>
        private void buttonDown_Click(object sender, RoutedEventArgs e)
        {
            switch (GetCurrentBinaryGameType())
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

        /// <summary>
        /// Buys a range position. OpenPosition checks that a range expiration and both prices are
        /// set.
        /// </summary>
        private void buttonBuyRange_Click(object sender, RoutedEventArgs e)
        {
            OpenPosition(BinaryPositionType.Range);
        }

        /// <summary>
        /// Requests an early close. The timer is stopped first, which freezes ticks and the
        /// countdown and tells InitializePosition to wait for the close time. On success
        /// _positionInfo is cleared and the position fetched again so the result is shown; on
        /// failure the error is shown and the timer resumes.
        /// </summary>
        private void buttonClosePosition_Click(object sender, RoutedEventArgs e)
        {
            if (_positionInfo != null)
            {
                _refreshTimerUI.Stop();
                string errorMessage = null;

                // Disabled so repeated clicks send no more close requests. After a failed request,
                // later calls to UpdateCloseNowButtonContent from the resumed timer can enable it
                // again.
                buttonClosePosition.IsEnabled = false;

                ThreadPool.QueueUserWorkItem(new WaitCallback(wi =>
                {
                    try
                    {
                        ApplicationController.Instance.CloseBinaryPosition(_positionInfo.MTPositionId);
                    }
                    catch (FaultException<ServiceFaultInfo> ex)
                    {
                        // A service fault carries its own message in its detail.
                        errorMessage = ex.Detail.Message;
                    }
                    catch (Exception ex)
                    {
                        errorMessage = ex.Message;
                    }
                    finally
                    {
                        // Runs on the UI thread in every outcome, since errorMessage decides
                        // between the two paths.
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            if (errorMessage == null)
                            {
                                _positionInfo = null;
                                InitializePosition(_positionId);
                            }
                            else
                            {
                                System.Windows.MessageBox.Show(this, errorMessage, Strings.GEN_Error, System.Windows.MessageBoxButton.OK, MessageBoxImage.Error);
                                _refreshTimerUI.Start();
                            }
                        }));
                    }
                }));
            }
        }

        private void buttonClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Moves the max line to the new max price and refreshes the payout, then keeps the range
        /// width within the selected range expiration's limits by moving min. Nothing happens until
        /// both prices have a value.
        /// </summary>
        private void updownPriceMax_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (updownPriceMin.Value == null || updownPriceMax.Value == null)
            {
                return;
            }

            // Refresh chart
            if (tickChart2.HorizontalLines.Count != 0)
            {
                tickChart2.HorizontalLines[1].Value = updownPriceMax.Value.Value;
                tickChart2.AdjustAxis();
                UpdatePayout();
            }

            BinaryExpirationModel expirationModel = comboboxExpiration.SelectedItem as BinaryExpirationModel;
            if (expirationModel != null && expirationModel.ExpirationType == BinaryExpirationType.Range)
            {
                // Width in whole points, as in GetPayoutPercent.
                var range = (int)Math.Round(updownPriceMax.Value.Value * _symbolInfo.Multiply) - (int)Math.Round(updownPriceMin.Value.Value * _symbolInfo.Multiply);
                if (range < expirationModel.RangeExpiration.RangeMin)
                {
                    // Too narrow: min is pulled down to exactly the minimum width under max.
                    // Example with precision 5 and a 10-point minimum: max 1.20015 and min 1.20010
                    // move min to 1.20005.
                    updownPriceMin.Value = updownPriceMax.Value.Value - expirationModel.RangeExpiration.RangeMin * _symbolInfo.PointSize;
                }
                if (range > expirationModel.RangeExpiration.RangeMax)
                {
                    // Too wide: min is raised to the maximum width under max.
                    updownPriceMin.Value = updownPriceMax.Value.Value - expirationModel.RangeExpiration.RangeMax * _symbolInfo.PointSize;
                }
            }
        }

        /// <summary>
        /// Mirror of the max handler. It draws the min line and refreshes the payout, then keeps
        /// the width within limits by moving max while min stays where it was set.
        /// </summary>
        private void updownPriceMin_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (updownPriceMin.Value == null || updownPriceMax.Value == null)
            {
                return;
            }

            // Refresh chart
            if (tickChart2.HorizontalLines.Count != 0)
            {
                tickChart2.HorizontalLines[0].Value = updownPriceMin.Value.Value;
                tickChart2.AdjustAxis();
                UpdatePayout();
            }

            BinaryExpirationModel expirationModel = comboboxExpiration.SelectedItem as BinaryExpirationModel;
            if (expirationModel != null && expirationModel.ExpirationType == BinaryExpirationType.Range)
            {
                var range = (int)Math.Round(updownPriceMax.Value.Value * _symbolInfo.Multiply) - (int)Math.Round(updownPriceMin.Value.Value * _symbolInfo.Multiply);
                if (range < expirationModel.RangeExpiration.RangeMin)
                {
                    updownPriceMax.Value = updownPriceMin.Value.Value + expirationModel.RangeExpiration.RangeMin * _symbolInfo.PointSize;
                }
                if (range > expirationModel.RangeExpiration.RangeMax)
                {
                    updownPriceMax.Value = updownPriceMin.Value.Value + expirationModel.RangeExpiration.RangeMax * _symbolInfo.PointSize;
                }
            }
        }

        #endregion

        #region API Requests

        /// <summary>
        /// Validates the inputs, showing a message box and returning on the first problem, then
        /// sends the open request on a worker and disables the inputs used. A failed open never
        /// re-enables them: the worker's status message makes the timer close the window 2 s later.
        /// </summary>
        void OpenPosition(BinaryPositionType positionType)
        {
            textblockStatus.Text = string.Empty;
            double investment;
            // Parsed with the current culture, like the investment text handler.
            if (!double.TryParse(comboboxInvestment.Text, out investment))
            {
                System.Windows.MessageBox.Show(Strings.MSG_InvestmentMustBeNumber, Strings.GEN_Error, System.Windows.MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (investment <= 0)
            {
                System.Windows.MessageBox.Show(Strings.MSG_WrongValueOfInvestment, Strings.GEN_Error, System.Windows.MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            BinaryExpirationModel expiration = comboboxExpiration.SelectedItem as BinaryExpirationModel;
            if (expiration == null)
            {
                System.Windows.MessageBox.Show(Strings.MSG_WrongValueOfExpiration, Strings.GEN_Error, System.Windows.MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (positionType == BinaryPositionType.Range)
            {
                if (expiration.ExpirationType != BinaryExpirationType.Range)
                {
                    System.Windows.MessageBox.Show(Strings.MSG_WrongValueOfExpiration, Strings.GEN_Error, System.Windows.MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                if (updownPriceMin.Value == null)
                {
                    System.Windows.MessageBox.Show("Wrong minimum price.", Strings.GEN_Error, System.Windows.MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                if (updownPriceMax.Value == null)
                {
                    System.Windows.MessageBox.Show("Wrong maximum price.", Strings.GEN_Error, System.Windows.MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Prices are rounded to the symbol precision, and these rounded values are both
                // checked and sent.
                double doubleRangePriceMin = Math.Round(updownPriceMin.Value.Value, _symbolInfo.Precision);
                double doubleRangePriceMax = Math.Round(updownPriceMax.Value.Value, _symbolInfo.Precision);

                int range = (int)Math.Round(doubleRangePriceMax * _symbolInfo.Multiply) - (int)Math.Round(doubleRangePriceMin * _symbolInfo.Multiply);

                // A negative width means min is above max.
                if (range < 0 || range < expiration.RangeExpiration.RangeMin)
                {
                    string message = String.Format("Wrong range. Minimum range is {0} pt.", expiration.RangeExpiration.RangeMin);
                    System.Windows.MessageBox.Show(message, Strings.GEN_Error, System.Windows.MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                if (range > expiration.RangeExpiration.RangeMax)
                {
                    string message = String.Format("Wrong range. Maximum range is {0} pt.", expiration.RangeExpiration.RangeMax);
                    System.Windows.MessageBox.Show(message, Strings.GEN_Error, System.Windows.MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The offset is the gap in points from the current bid to the nearer edge of the
                // range. Example with precision 5 and bid 1.20000: min 1.20005 gives 5 points. A
                // range that contains the bid gives a negative offset and fails against any
                // RangeOffset of zero or more.
                int rangeOffset = 0;
                // Range above the current price
                if (doubleRangePriceMin >= _currentPrice)
                {
                    rangeOffset = (int)Math.Round((doubleRangePriceMin - _currentPrice) * _symbolInfo.Multiply);
                }
                // Range below the current price
                else
                {
                    rangeOffset = (int)Math.Round((_currentPrice - doubleRangePriceMax) * _symbolInfo.Multiply);
                }

                if (rangeOffset < expiration.RangeExpiration.RangeOffset)
                {
                    string message = String.Format("Wrong range. Minimum offset is {0} pt.", expiration.RangeExpiration.RangeOffset);
                    System.Windows.MessageBox.Show(message, Strings.GEN_Error, System.Windows.MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Range requests send absolute prices; other types send only the direction.
                OpenRangePosition(_symbolInfo.Symbol, investment, expiration.PeriodSeconds, doubleRangePriceMin, doubleRangePriceMax);

                // Disable position open until the open price is obtained
                updownPriceMin.IsEnabled = false;
                updownPriceMax.IsEnabled = false;
                EnableTradeButton(buttonBuyRange, false);
            }
            else
            {
                OpenPosition(_symbolInfo.Symbol, investment, expiration.PeriodSeconds, positionType);

                // Disable position open until the open price is obtained
                EnableTradeButton(buttonUp, false);
                EnableTradeButton(buttonDown, false);
            }

            // Expiration and investment are locked on both paths until the reply switches the
            // window to view mode.
            comboboxExpiration.IsEnabled = false;
            comboboxInvestment.IsEnabled = false;
        }

        /// <summary>
        /// Opens a non-range position on a worker. A position reply saves the game type, investment
        /// and period as the symbol's last parameters and switches the window to follow the new
        /// position. A null reply or an exception puts a message in the status text, which closes
        /// the window 2 s later.
        /// </summary>
        void OpenPosition(string symbol, double investment, int period, BinaryPositionType positionType)
        {
            ThreadPool.QueueUserWorkItem(wi =>
            {
                try
                {
                    BinaryPositionData positionData = ApplicationController.Instance.OpenBinaryPosition(symbol, investment, period, positionType);

                    Dispatcher.Invoke(new Action(() =>
                    {
                        if (positionData != null)
                        {
                            // The game type is read here on the UI thread, when the reply arrives.
                            ApplicationController.Instance.SetBoLastParams(symbol, GetCurrentBinaryGameType(), investment, period);
                            SwitchToViewPosition(positionData.Id);
                            InitializePosition(positionData.Id);
                            InitializeTickChartPosition();
                        }
                        else
                        {
                            textblockStatus.Text = Strings.MSG_OffQuotes;
                            _lastStatusChangeTime = DateTime.Now;
                        }
                    }));
                }
                catch (Exception ex)
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        textblockStatus.Text = ex.Message;
                        _lastStatusChangeTime = DateTime.Now;
                    }));
                }
            });
        }

        /// <summary>
        /// Range counterpart of OpenPosition. The reply is a full position record, and its
        /// MTPositionId is the id that gets followed.
        /// </summary>
        void OpenRangePosition(string symbol, double investment, int period, double priceMin, double priceMax)
        {
            ThreadPool.QueueUserWorkItem(wi =>
            {
                try
                {
                    BinaryPositionInfo positionInfo = ApplicationController.Instance.OpenBinaryRangePosition(symbol, investment, period, priceMin, priceMax);

                    Dispatcher.Invoke(new Action(() =>
                    {
                        if (positionInfo != null)
                        {
                            ApplicationController.Instance.SetBoLastParams(symbol, GetCurrentBinaryGameType(), investment, period);
                            SwitchToViewPosition(positionInfo.MTPositionId);
                            InitializePosition(positionInfo.MTPositionId);
                            InitializeTickChartPosition();
                        }
                        else
                        {
                            textblockStatus.Text = Strings.MSG_OffQuotes;
                            _lastStatusChangeTime = DateTime.Now;
                        }
                    }));
                }
                catch (Exception ex)
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        textblockStatus.Text = ex.Message;
                        _lastStatusChangeTime = DateTime.Now;
                    }));
                }
            });
        }

        /// <summary>
        /// Records the id, arms the 2 s retry and fetches the position on a worker. The first
        /// usable reply is applied: the expiry time is computed, _positionInfo is set, and the UI
        /// thread fills the labels, draws the range or open-price lines on chart 3, sets the
        /// countdown ring and, for a closed position, shows the result. Any exception disarms the
        /// retry and closes the window after showing the error.
        /// </summary>
        void InitializePosition(ulong positionId)
        {
            // A non-zero id turns off the expiration refresh in RefreshUI_Tick.
            _positionId = positionId;
            _lastPositionRequestTime = DateTime.Now;

            ThreadPool.QueueUserWorkItem(new WaitCallback(delegate(object wi)
            {
                try
                {
                    BinaryPositionInfo positionInfo = ApplicationController.Instance.GetBinaryPosition(positionId);
                    if (positionInfo != null && !_refreshTimerUI.IsEnabled)
                    {
                        // If refresh timers are disabled and close time is null it means that we are waiting for the close in order to display the close price
                        while (positionInfo.CloseTime == DateTime.MinValue)
                        {
                            // Polled every 50 ms, holding a pool thread until the server reports
                            // the close.
                            Thread.Sleep(50);
                            positionInfo = ApplicationController.Instance.GetBinaryPosition(positionId);
                            if (positionInfo == null)
                            {
                                // A position that disappears while waiting is treated as a lost
                                // connection and ends in the error path.
                                throw new Exception(Strings.MSG_ConnectionLost);
                            }
                        }
                    }

                    // Only the first successful reply is applied. Once _positionInfo is set, later
                    // periodic or repeated requests return here without touching the UI, so expiry
                    // and early close must clear _positionInfo first to get the final state shown.
                    // A null reply is not applied while the timer runs, so its two-second retry
                    // goes on; with the timer stopped no retry would come, and it still ends in
                    // the error path.
                    if (_positionInfo != null || (positionInfo == null && _refreshTimerUI.IsEnabled))
                    {
                        return;
                    }

                    // The reply is being applied, so the retry is disarmed.
                    _lastPositionRequestTime = DateTime.MaxValue;

                    // On API version 2 the expiry is the remaining time counted from local UTC
                    // after the reply, which matches the offset of 0 set by InitializeTimeSync.
                    if (ApplicationController.Instance.ApiVersion >= 2)
                    {
                        _positionExpireTime = DateTime.UtcNow.Add(positionInfo.TimeBeforeExpiration);
                    }
                    else
                    {
                        _positionExpireTime = positionInfo.ExpireTime;
                    }
                    // Set after the expiry, which the UI timer reads as soon as it sees a position.
                    _positionInfo = positionInfo;

                    Dispatcher.Invoke(new Action(() =>
                    {
                        // Rechecked on the UI thread, since the timer or the close handler may
                        // have cleared _positionInfo after the worker set it.
                        if (_positionInfo != null)
                        {
                            string payout = string.Empty;

                            textblockPosition.Text = positionId.ToString();
                            textblockPositionType.Text = PositionTypeToString(_positionInfo.PositionType);
                            textblockInvestmentValue.Text = _positionInfo.Volume.ToString("N2");
                            textblockExpiryValue.Text = _positionInfo.ExpireTime.ToLocalTime().ToString();

                            // Range positions get min and max lines on chart 3, styled like the
                            // open-mode range lines on chart 2.
                            if (_positionInfo.PositionType == BinaryPositionType.Range)
                            {
                                TickChart.HorizontalLine minLine = new TickChart.HorizontalLine()
                                {
                                    ShowAlways = true,
                                    Stroke = Brushes.LightGreen,
                                    StrokeThickness = 1,
                                    Value = _positionInfo.RangePriceMin,
                                    ValueFontSize = 12,
                                    ValueDrawStyle = TickChart.HorizontalLineValueDrawStyle.BelowLineAtRight,
                                    Header = Strings.GEN_Range + ": " + Strings.GEN_MinPrice,
                                    HeaderFontSize = 12,
                                    HeaderDrawStyle = TickChart.HorizontalLineHeaderDrawStyle.BelowLineAtLeft,
                                };
                                TickChart.HorizontalLine maxLine = new TickChart.HorizontalLine()
                                {
                                    ShowAlways = true,
                                    Stroke = Brushes.LightGreen,
                                    StrokeThickness = 1,
                                    Value = _positionInfo.RangePriceMax,
                                    ValueFontSize = 12,
                                    ValueDrawStyle = TickChart.HorizontalLineValueDrawStyle.AboveLineAtRight,
                                    Header = Strings.GEN_Range + ": " + Strings.GEN_MaxPrice,
                                    HeaderFontSize = 12,
                                    HeaderDrawStyle = TickChart.HorizontalLineHeaderDrawStyle.AboveLineAtLeft,
                                };
                                // Equal bounds mean a single predicted price, labelled as in the
                                // open-mode range view.
                                if (_positionInfo.RangePriceMin == _positionInfo.RangePriceMax)
                                {
                                    maxLine.Header = Strings.GEN_PredictedPrice;
                                    minLine.ValueDrawStyle = TickChart.HorizontalLineValueDrawStyle.None;
                                    minLine.HeaderDrawStyle = TickChart.HorizontalLineHeaderDrawStyle.None;
                                }

                                tickChart3.HorizontalLines.Add(minLine);
                                tickChart3.HorizontalLines.Add(maxLine);
                                tickChart3.AdjustAxis();
                            }
                            else
                            {
                                // Other types get one line at the open price, labelled with the
                                // position type in capitals.
                                TickChart.HorizontalLine valueLine = new TickChart.HorizontalLine()
                                {
                                    ShowAlways = true,
                                    Stroke = Brushes.LightGreen,
                                    StrokeThickness = 1,
                                    Value = _positionInfo.OpenPrice,
                                    ValueFontSize = 12,
                                    ValueDrawStyle = TickChart.HorizontalLineValueDrawStyle.AboveLineAtRight,
                                    Header = PositionTypeToString(_positionInfo.PositionType).ToUpper(),
                                    HeaderFontSize = 12,
                                    HeaderDrawStyle = TickChart.HorizontalLineHeaderDrawStyle.AboveLineAtLeft,
                                };
                                tickChart3.HorizontalLines.Add(valueLine);
                                tickChart3.AdjustAxis();
                            }

                            // The ring total is the full life of the position in whole seconds. It
                            // starts full, and the timer replaces CurrentSeconds with the elapsed
                            // seconds on its next tick.
                            roundProgress.TotalSeconds = (int)(_positionInfo.ExpireTime - _positionInfo.OpenTime).TotalSeconds;
                            roundProgress.CurrentSeconds = roundProgress.TotalSeconds;

                            // Only positions that allow a manual close show the close button;
                            // after this the timer keeps it updated.
                            if (_positionInfo.ManualCloseMode != ManualCloseMode.Disabled)
                            {
                                UpdateCloseNowButtonContent();
                            }

                            // A set close time means the result is final.
                            if (_positionInfo.CloseTime != DateTime.MinValue)
                            {
                                payout = String.Format("{0:N2}", _positionInfo.Profit);
                                textblockCurrentPrice.Text = _positionInfo.ClosePrice.ToString(_priceFormat);

                                buttonClosePosition.Visibility = Visibility.Collapsed;
                                textblockWinLoss.Visibility = Visibility.Collapsed;

                                // The sign of the profit picks the draw, win or loss text and
                                // colour.
                                if (_positionInfo.Profit == 0)
                                {
                                    roundProgress.Text = Strings.GEN_DRAW;
                                    textblockCurrentPrice.Foreground = Brushes.White;
                                }
                                else if (_positionInfo.Profit > 0)
                                {
                                    roundProgress.Text = Strings.GEN_WIN;
                                    roundProgress.TextForeground = _brushUp;
                                    textblockCurrentPrice.Foreground = _brushUp;
                                }
                                else
                                {
                                    roundProgress.Text = Strings.GEN_LOSS;
                                    roundProgress.TextForeground = Brushes.Red;
                                    textblockCurrentPrice.Foreground = Brushes.Red;
                                }

                                // Add to chart
                                tickChart3.AddValue(_positionInfo.ClosePrice, _positionInfo.ClosePrice);
                            }
                            else
                            {
                                // Still open: the last cached tick sets the price at once, so the
                                // win state does not wait for the next tick.
                                var ticksCachePos = ApplicationController.Instance.TicksCache.GetLastTick(_positionInfo.Symbol);
                                if (ticksCachePos != null)
                                {
                                    UpdatePrice(ticksCachePos.Bid, ticksCachePos.Ask);
                                }
                            }

                            // Empty while open; the timer's UpdateProfitContent fills it on each
                            // tick. The payout takes the price colour.
                            textblockPayout.Text = payout;
                            textblockPayout.Foreground = textblockCurrentPrice.Foreground;
                        }
                        else
                        {
                            // Reached only when _positionInfo was cleared after this worker set
                            // it.
                            roundProgress.TotalSeconds = 0;
                            roundProgress.CurrentSeconds = 0;
                        }
                    }));
                }
                catch (Exception ex)
                {
                    // Disarmed on error, so no retry runs while the error box is up.
                    _lastPositionRequestTime = DateTime.MaxValue;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        ProcessInitializePositionError(ex);
                    }));
                }
            }));
        }

        /// <summary>
        /// Shows the error modally with this window as owner, then closes the window.
        /// </summary>
        void ProcessInitializePositionError(Exception ex)
        {
            System.Windows.MessageBox.Show(this, ex.Message, Strings.GEN_Error, System.Windows.MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
        }

        /// <summary>
        /// Updates the early-close button and its win or loss label from the position's manual
        /// close settings. Disabled mode changes nothing, so the button keeps its last visibility.
        /// Expects _positionInfo to be set.
        /// </summary>
        void UpdateCloseNowButtonContent()
        {
            // A positive freeze time hides the button for that many seconds after open and before
            // expiry, on the server clock. Example: freeze 10 s, open at 12:00:00 and expiry at
            // 12:01:00 allow a close only from 12:00:10 to 12:00:50.
            if (_positionInfo.ManualCloseMode != ManualCloseMode.Disabled && _positionInfo.ManualCloseFreezeTime > 0)
            {
                DateTime dtNow = DateTime.UtcNow.AddSeconds(_serverTimeDiff);

                if ((dtNow - _positionInfo.OpenTime).TotalSeconds < _positionInfo.ManualCloseFreezeTime ||
                    (_positionInfo.ExpireTime - dtNow).TotalSeconds < _positionInfo.ManualCloseFreezeTime)
                {
                    buttonClosePosition.Visibility = Visibility.Collapsed;
                    textblockWinLoss.Visibility = Visibility.Collapsed;
                    return;
                }
            }

            if (_positionInfo.ManualCloseMode == ManualCloseMode.FixedCommission)
            {
                buttonClosePosition.Visibility = Visibility.Visible;
                textblockWinLoss.Visibility = Visibility.Visible;

                double investment = _positionInfo.Volume;
                // A fixed close costs the commission percentage of the investment; for example 5%
                // of 100 shows a loss of 5.00.
                double commission = investment * _positionInfo.ManualCloseCommissionPercent / 100;

                buttonClosePosition.IsEnabled = true;
                textblockWinLoss.Text = String.Format("{0}: {1:N2}", Strings.GEN_LOSS, commission);
                textblockWinLoss.Foreground = Brushes.Red;
            }
            else if (_positionInfo.ManualCloseMode == ManualCloseMode.DynamicCommission)
            {
                buttonClosePosition.Visibility = Visibility.Visible;
                textblockWinLoss.Visibility = Visibility.Visible;

                DateTime dtNow = DateTime.UtcNow;
                // Elapsed share of the position's life on the server clock: 0 at open, 0.5
                // halfway, 1 at expiry.
                double delta = (dtNow.AddSeconds(_serverTimeDiff) - _positionInfo.OpenTime).TotalMilliseconds / (_positionInfo.ExpireTime - _positionInfo.OpenTime).TotalMilliseconds;

                bool? state = GetPositionWinState();
                // Winning: the full win is scaled by the elapsed share, minus the commission.
                // Example: 100 at 80% halfway with a 5% commission gives 40 - 5 = 35. A result
                // below zero blanks the label and disables the button.
                if (state != null && state.Value)
                {
                    double profit = _positionInfo.Volume * _positionInfo.ProfitPercent / 100 * delta;
                    double commission = _positionInfo.Volume * _positionInfo.ManualCloseCommissionPercent / 100;
                    profit -= commission;
                    if (profit < 0)
                    {
                        buttonClosePosition.IsEnabled = false;
                        textblockWinLoss.Text = string.Empty;
                        return;
                    }
                    
                    buttonClosePosition.IsEnabled = true;
                    textblockWinLoss.Text = String.Format("{0}: {1:N2}", Strings.GEN_WIN, profit);
                    textblockWinLoss.Foreground = _brushUp;

                }
                else
                {
                    // A draw or a losing price is handled as a loss. The loss at expiry is the
                    // investment minus the part LossPercent gives back, and the current loss is
                    // that amount times the elapsed share plus the commission. Example: 100 with
                    // 10% given back, halfway, 5% commission gives 90 * 0.5 + 5 = 50. A current
                    // loss above the expiry loss disables the button.
                    double initialLoss = _positionInfo.Volume - _positionInfo.Volume * _positionInfo.LossPercent / 100;

                    double currentLoss = initialLoss * delta + _positionInfo.Volume * _positionInfo.ManualCloseCommissionPercent / 100; 
                    
                    if (currentLoss > initialLoss)
                    {
                        buttonClosePosition.IsEnabled = false;
                        textblockWinLoss.Text = string.Empty;
                        return;
                    }
                    
                    buttonClosePosition.IsEnabled = true;
                    textblockWinLoss.Text = String.Format("{0}: {1:N2}", Strings.GEN_LOSS, currentLoss);
                    textblockWinLoss.Foreground = Brushes.Red;
                }
            }
        }

        /// <summary>
        /// Colours the price and payout by the current win state and shows the net result if the
        /// position ended at the current price. Example with 100 invested and LossPercent 10: a
        /// loss shows -90.00.
        /// </summary>
        void UpdateProfitContent()
        {
            bool? win = GetPositionWinState();

            if (win == null)
            {
                textblockCurrentPrice.Foreground = Brushes.White;
                textblockPayout.Foreground = Brushes.White;
                // Example: DrawPercent 100 shows 0.00.
                textblockPayout.Text = (_positionInfo.Volume * _positionInfo.DrawPercent / 100 - _positionInfo.Volume).ToString("N2");
            }
            else if (win.Value)
            {
                textblockCurrentPrice.Foreground = _brushUp;
                textblockPayout.Foreground = _brushUp;
                // A win shows only the gain, without the investment, unlike the total shown by
                // UpdatePayout.
                textblockPayout.Text = (_positionInfo.Volume * _positionInfo.ProfitPercent / 100).ToString("N2");
            }
            else if (!win.Value)
            {
                textblockCurrentPrice.Foreground = Brushes.Red;
                textblockPayout.Foreground = Brushes.Red;
                textblockPayout.Text = (_positionInfo.Volume * _positionInfo.LossPercent / 100 - _positionInfo.Volume).ToString("N2");
            }
        }

        /// <summary>
        /// Judges the open position against the current bid: true wins, false loses, and null
        /// covers no position, a draw at the open price, or an unknown type.
        /// </summary>
        bool? GetPositionWinState()
        {
            if (_positionInfo == null)
            {
                return null;
            }

            switch (_positionInfo.PositionType)
            {
                case BinaryPositionType.Up:
                    // Prices within 0.000005 of the open price count as a draw; at precision 5
                    // that is half a point.
                    if (Math.Abs(_currentPrice - _positionInfo.OpenPrice) < 0.000005)
                    {
                        return null;
                    }
                    return _currentPrice > _positionInfo.OpenPrice;
                case BinaryPositionType.Down:
                    if (Math.Abs(_currentPrice - _positionInfo.OpenPrice) < 0.000005)
                    {
                        return null;
                    }
                    return _currentPrice < _positionInfo.OpenPrice;
                case BinaryPositionType.Big:
                    // The check uses the last shown digit of the price. With precision 5, the bid
                    // 1.23457 scales to 12345.7, so the digit is 7, which counts as big.
                    double multiply = Math.Pow(10, _symbolInfo.Precision - 1);
                    double currentPoint = _currentPrice * multiply;
                    // The % 10 maps a fraction that rounds up to 10, such as 0.99999 from floating
                    // error, to digit 0.
                    int lastDigit = (int)Math.Round((currentPoint - (int)currentPoint) * 10) % 10;
                    return lastDigit >= 5;
                case BinaryPositionType.Small:
                    multiply = Math.Pow(10, _symbolInfo.Precision - 1);
                    currentPoint = _currentPrice * multiply;
                    lastDigit = (int)Math.Round((currentPoint - (int)currentPoint) * 10) % 10;
                    return lastDigit < 5;
                case BinaryPositionType.Even:
                    multiply = Math.Pow(10, _symbolInfo.Precision);
                    // Parity uses the price rounded to whole points. With precision 5, the bid
                    // 1.23457 gives 123457, which is odd.
                    currentPoint = (int)Math.Round(_currentPrice * multiply);
                    return currentPoint % 2 == 0;
                case BinaryPositionType.Odd:
                    multiply = Math.Pow(10, _symbolInfo.Precision);
                    currentPoint = (int)Math.Round(_currentPrice * multiply);
                    return currentPoint % 2 != 0;
                case BinaryPositionType.Range:
                    // Both bounds count as inside the range.
                    return _currentPrice >= _positionInfo.RangePriceMin && _currentPrice <= _positionInfo.RangePriceMax;
            }

            return null;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Returns the localized name of a position type. Types without one, such as Range, use the
        /// enum name.
        /// </summary>
        string PositionTypeToString(BinaryPositionType positionType)
        {
            switch (positionType)
            {
                case BinaryPositionType.Up:
                    return Strings.GEN_Up;
                case BinaryPositionType.Down:
                    return Strings.GEN_Down;
                case BinaryPositionType.Big:
                    return Strings.GEN_Big;
                case BinaryPositionType.Small:
                    return Strings.GEN_Small;
                case BinaryPositionType.Even:
                    return Strings.GEN_Even;
                case BinaryPositionType.Odd:
                    return Strings.GEN_Odd;
                default:
                    return positionType.ToString();
            }
        }

        #endregion
    }
}
