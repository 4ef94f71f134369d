/*
 * Shows one binary option position: its details, a countdown ring, the live price, the running
 * payout and an optional early-close button with its projected win or loss. Show or ShowDialog
 * resolves the symbol precision, subscribes to ticks and calls InitializePositionInfo. That method
 * fetches the position and the server clock offset on a worker thread, then fills the fields on
 * the dispatcher. A 500 ms DispatcherTimer recomputes the countdown, the button and the payout
 * from _currentPrice, which tick events keep current while the position is open. When the
 * countdown passes zero the timer stops and the position is reloaded until it reports a close
 * time; closing the window stops the timer and unsubscribes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TradePlatformAdapter.Objects;
using SelveRo.Launcher.Controllers;
using SelveRo.Launcher.Localization;

namespace SelveRo.Launcher.Windows
{
    /// <summary>
    /// Interaction logic for ViewBinaryPositionWindow.xaml
    /// </summary>
    public partial class ViewBinaryPositionWindow : Window
    {
        /// <summary>
        /// Drives the periodic refresh and is enabled from construction. Its enabled state also
        /// tells InitializePositionInfo and the tick handler whether the position still counts as
        /// running.
        /// </summary>
        private DispatcherTimer _refreshTimerUI;
        /// <summary>
        /// Latest snapshot from the controller, replaced by each InitializePositionInfo; it is null
        /// until the first fetch finishes or when no position came back.
        /// </summary>
        private BinaryPositionInfo _positionInfo;
        private SymbolInfo _symbolInfo;

        /// <summary>
        /// Last bid seen for the position's symbol, and 0 until one arrives; every win-state check
        /// compares against this value.
        /// </summary>
        private double _currentPrice;
        /// <summary>
        /// Fixed-point format built from the symbol precision; for example, precision 5 gives "F5",
        /// which shows 1.23456.
        /// </summary>
        private string _priceFormat;
        private ulong _positionId;
        /// <summary>
        /// Seconds by which the server's UTC clock runs ahead of the local UTC clock; adding it to
        /// local UTC estimates server time.
        /// </summary>
        private int _serverTimeDiff;

        public ViewBinaryPositionWindow()
        {
            InitializeComponent();

            this._refreshTimerUI = new DispatcherTimer();
            this._refreshTimerUI.Tick += RefreshUI_Tick;
            this._refreshTimerUI.Interval = new TimeSpan(0, 0, 0, 0, 500);
            this._refreshTimerUI.IsEnabled = true;

            // Stays hidden until UpdateCloseNowButtonContent decides that early close is offered.
            buttonClosePosition.Visibility = Visibility.Hidden;
        }

        public void Show(UInt64 account, string symbol, UInt64 positionId)
        {
            this._positionId = positionId;

            this._symbolInfo = ApplicationController.Instance.GetSymbolInfo(symbol);
            if (this._symbolInfo == null)
            {
                // When the controller has no info for the symbol, precision is taken from the
                // name: 3 decimals if it contains "JPY", otherwise 5.
                _symbolInfo = new SymbolInfo { Symbol = symbol, Precision = symbol.Contains("JPY") ? 3 : 5 };
            }

            _priceFormat = "F" + _symbolInfo.Precision;

            // Paired with the unsubscribe in OnClosed.
            ApplicationController.Instance.TickReceived += ApplicationController_TickReceived;

            textblockAsset.Text = symbol;
            this.Title = String.Format("{0}: {1}", account, Strings.WINDOW_BinaryOptionTrading);
            // The load runs asynchronously, so the window appears before the position data and the
            // fields fill in once the worker finishes.
            this.InitializePositionInfo();
            base.Show();
        }

        /// <summary>
        /// Performs the same setup steps as Show but blocks until the window closes, so a change to
        /// one of the two setups needs the same change in the other.
        /// </summary>
        public Boolean? ShowDialog(UInt64 account, string symbol, UInt64 positionId)
        {
            _positionId = positionId;

            this._symbolInfo = ApplicationController.Instance.GetSymbolInfo(symbol);
            if (this._symbolInfo == null)
            {
                _symbolInfo = new SymbolInfo { Symbol = symbol, Precision = symbol.Contains("JPY") ? 3 : 5 };
            }

            _priceFormat = "F" + _symbolInfo.Precision;

            ApplicationController.Instance.TickReceived += ApplicationController_TickReceived;

            textblockAsset.Text = symbol;
            this.Title = String.Format("{0}: {1}", account, Strings.WINDOW_BinaryOptionTrading);
            this.InitializePositionInfo();
            return base.ShowDialog();
        }

        /// <summary>
        /// Runs every 500 ms while the timer is enabled and does nothing until a position has
        /// loaded.
        /// </summary>
        private void RefreshUI_Tick(object sender, EventArgs e)
        {
            if (_positionInfo != null)
            {
                // The cast truncates toward zero. Example: expiry 30 s after local UTC now, with
                // the server 2 s ahead, gives 30 - 2 = 28 seconds left by server time.
                int secondsToClose = (int)(_positionInfo.ExpireTime - DateTime.UtcNow).TotalSeconds;
                
                secondsToClose -=  _serverTimeDiff; 
                if (secondsToClose>= 0)
                {
                    // The ring shows elapsed seconds, which is the total minus the remaining
                    // seconds.
                    roundProgress.CurrentSeconds = roundProgress.TotalSeconds - secondsToClose;
                    UpdateCloseNowButtonContent();
                    UpdateProfitContent();                   
                }
                else
                {
                    // Stopping the timer first matters: InitializePositionInfo then sees it
                    // disabled and polls until a close time appears, and the tick handler stops
                    // moving the price.
                    _refreshTimerUI.Stop();
                    this.InitializePositionInfo();
                    textblockPayout.Text = string.Empty;
                    textblockCurrentPrice.Text = string.Empty;
                }               
            }
        }

        /// <summary>
        /// Ignores ticks for other symbols, ticks before the position loads and ticks after the
        /// timer stops, so the price stays fixed at expiry.
        /// </summary>
        void ApplicationController_TickReceived(object sender, TickEventArgs e)
        {
            if (_positionInfo != null && _positionInfo.Symbol == e.Symbol && this._refreshTimerUI.IsEnabled)
            {
                UpdatePrice(e.Bid, e.Ask);
            }
        }

        protected override void OnClosed(System.EventArgs e)
        {
            base.OnClosed(e);
            this._refreshTimerUI.Stop();
            ApplicationController.Instance.TickReceived -= ApplicationController_TickReceived;
        }

        private void UpdatePrice(double bid, double ask)
        {
            // Only an open position, whose CloseTime is still MinValue, takes live prices. The bid
            // is used for every position type, and the ask is not used.
            if (_positionInfo.CloseTime == DateTime.MinValue)
            {
                _currentPrice = bid;
                textblockCurrentPrice.Text = _currentPrice.ToString(_priceFormat);
            }
        }

        /// <summary>
        /// Decides by ManualCloseMode whether early close is offered and what it would pay or cost.
        /// With Disabled, neither branch runs and the button stays as it was.
        /// </summary>
        private void UpdateCloseNowButtonContent()
        {
            // Freeze window: while fewer than ManualCloseFreezeTime seconds have passed since
            // open, or remain until expiry, the button and the amount are hidden. For example,
            // with a freeze of 10, a position opened 5 s ago stays hidden.
            if (_positionInfo.ManualCloseMode != ManualCloseMode.Disabled &&
                _positionInfo.ManualCloseFreezeTime > 0)
            {
                var currentTime = DateTime.UtcNow.AddSeconds(this._serverTimeDiff);
                if ((currentTime - _positionInfo.OpenTime).TotalSeconds < _positionInfo.ManualCloseFreezeTime
                    || ((_positionInfo.ExpireTime - currentTime).TotalSeconds < _positionInfo.ManualCloseFreezeTime))
                {
                    this.buttonClosePosition.Visibility = Visibility.Hidden;
                    this.textblockWinLoss.Visibility = Visibility.Hidden;
                    return;
                }
            }

            if (_positionInfo.ManualCloseMode == ManualCloseMode.FixedCommission)
            {
                this.buttonClosePosition.Visibility = Visibility.Visible;
                this.textblockWinLoss.Visibility = Visibility.Visible;

                // Example: volume 100 with a 5 percent commission shows Loss: 5.00.
                double commission = _positionInfo.Volume * _positionInfo.ManualCloseCommissionPercent / 100;
                this.buttonClosePosition.IsEnabled = true;
                textblockWinLoss.Text = String.Format("{0}: {1:N2}", Strings.GEN_LOSS, commission);
                textblockWinLoss.Foreground = System.Windows.Media.Brushes.Red;
            }
            else if (_positionInfo.ManualCloseMode == ManualCloseMode.DynamicCommission)
            {
                this.buttonClosePosition.Visibility = Visibility.Visible;
                this.textblockWinLoss.Visibility = Visibility.Visible;

                double profit;
                double loss;

                DateTime currentTime = DateTime.UtcNow.AddSeconds(this._serverTimeDiff);
                // timeRatio is the elapsed fraction of the position's life; for example, 30 s into
                // a 60 s position gives 0.5.
                double positionTime = (currentTime - _positionInfo.OpenTime).TotalMilliseconds;
                double timeRange = (_positionInfo.ExpireTime - _positionInfo.OpenTime).TotalMilliseconds;

                double timeRatio = positionTime / timeRange;

                bool? isPositionProfit = GetPositionWinState();
                if (isPositionProfit.HasValue && isPositionProfit == true)
                {
                    // Scales the full profit by elapsed time, then subtracts the commission.
                    // Volume 100, profit 80 %, commission 5 % and ratio 0.5 give 40 - 5 = 35.00. A
                    // negative result disables the button and clears the text.
                    profit = _positionInfo.Volume * _positionInfo.ProfitPercent / 100 * timeRatio;
                    profit -= _positionInfo.Volume * _positionInfo.ManualCloseCommissionPercent / 100;
                    if (profit < 0)
                    {
                        this.buttonClosePosition.IsEnabled = false;
                        this.textblockWinLoss.Text = string.Empty;
                    }
                    else 
                    {
                        this.buttonClosePosition.IsEnabled = true;
                        textblockWinLoss.Text = String.Format("{0}: {1:N2}", Strings.GEN_WIN, profit);
                        textblockWinLoss.Foreground = System.Windows.Media.Brushes.Green;
                    }                                      
                }
                else
                {
                    // A draw (null) also lands here. The base, volume minus its LossPercent share,
                    // is scaled by elapsed time, then the commission is added. Volume 100,
                    // LossPercent 0, ratio 0.5 and commission 5 % give 50 + 5 = 55.00. That is
                    // below the cap of 100, so the button stays enabled; above the cap the button
                    // is disabled and the text cleared.
                    loss = _positionInfo.Volume - _positionInfo.Volume * _positionInfo.LossPercent / 100;
                    loss = loss * timeRatio + _positionInfo.Volume * _positionInfo.ManualCloseCommissionPercent / 100;
                    if (loss > (_positionInfo.Volume - _positionInfo.Volume * _positionInfo.LossPercent / 100))
                    {
                        this.buttonClosePosition.IsEnabled = false;
                        this.textblockWinLoss.Text = String.Empty;
                    }
                    else
                    {
                        this.buttonClosePosition.IsEnabled = true;
                        textblockWinLoss.Text = String.Format("{0}: {1:N2}", Strings.GEN_LOSS, loss);
                        textblockWinLoss.Foreground = System.Windows.Media.Brushes.Red;
                    }                   
                }
            }
        }

        private void UpdateProfitContent()
        {
            // The payout shows the result as if expiry happened at _currentPrice. A draw shows the
            // DrawPercent return minus volume, a win the ProfitPercent amount, a loss the
            // LossPercent return minus volume. For example, volume 100 and LossPercent 10 show
            // -90.00.
            bool? isPositionProfit = GetPositionWinState();
            if (!isPositionProfit.HasValue)
            {
                this.textblockCurrentPrice.Foreground = System.Windows.Media.Brushes.White;
                this.textblockPayout.Foreground = System.Windows.Media.Brushes.White;
                this.textblockPayout.Text = (_positionInfo.Volume * _positionInfo.DrawPercent / 100 - _positionInfo.Volume).ToString("N2");

            }
            else if (isPositionProfit == true)
            {
                this.textblockCurrentPrice.Foreground = System.Windows.Media.Brushes.Green;
                this.textblockPayout.Foreground = System.Windows.Media.Brushes.Green;
                this.textblockPayout.Text = (_positionInfo.Volume * _positionInfo.ProfitPercent / 100).ToString("N2");
            }
            else if (isPositionProfit == false)
            {
                this.textblockCurrentPrice.Foreground = System.Windows.Media.Brushes.Red;
                this.textblockPayout.Foreground = System.Windows.Media.Brushes.Red;
                this.textblockPayout.Text = (_positionInfo.Volume * _positionInfo.LossPercent / 100 - _positionInfo.Volume).ToString("N2");
            }
        }

        private void InitializePositionInfo()
        {
            // Controller calls run on a pool thread so the UI does not block; UI changes go back
            // through Dispatcher.Invoke.
            System.Threading.ThreadPool.QueueUserWorkItem((wi) =>
            {
                try
                {
                    _positionInfo = ApplicationController.Instance.GetBinaryPosition(_positionId);

                    var serverInfo = ApplicationController.Instance.GetServerInfo();
                    // Server time is turned into UTC by subtracting its TimeZone hours. For
                    // example, server 15:00:02 with TimeZone 3 and local UTC 12:00:00 gives a
                    // difference of 2 seconds.
                    this._serverTimeDiff = (int)Math.Round((serverInfo.Time.AddHours(-serverInfo.TimeZone) - DateTime.UtcNow).TotalSeconds);
                    // With the timer stopped (expired or being closed), the position is polled
                    // every 10 ms until it has a close time. A null result while waiting is raised
                    // as a lost connection and reported through the catch.
                    if (_positionInfo != null && !this._refreshTimerUI.IsEnabled)
                    {
                        while (_positionInfo.CloseTime == DateTime.MinValue)
                        {
                            System.Threading.Thread.Sleep(10);
                            _positionInfo = ApplicationController.Instance.GetBinaryPosition(_positionId);
                            if (_positionInfo == null)
                                throw new Exception(Strings.MSG_ConnectionLost);
                        }
                    }

                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        if (_positionInfo != null)
                        {
                            string pricesProfit = string.Empty;

                            textblockPosition.Text = _positionId.ToString();
                            textblockPositionType.Text = this.PositionTypeToString(_positionInfo.PositionType);
                            textblockInvestment.Text = _positionInfo.Volume.ToString("N2");
                            textblockExpiry.Text = _positionInfo.ExpireTime.ToLocalTime().ToString();
                            textblockOpenPrice.Text = _positionInfo.OpenPrice.ToString(_priceFormat);

                            // The total is set before the remaining-time check so that
                            // CurrentSeconds is computed against the right length.
                            roundProgress.TotalSeconds = (int)(_positionInfo.ExpireTime - _positionInfo.OpenTime).TotalSeconds;
                            int secondsToClose = (int)(_positionInfo.ExpireTime - DateTime.UtcNow).TotalSeconds - _serverTimeDiff;
                            if (secondsToClose >= 0)
                            {
                                roundProgress.CurrentSeconds = roundProgress.TotalSeconds - secondsToClose;
                            }

                            if (_positionInfo.ManualCloseMode != ManualCloseMode.Disabled)
                            {
                                this.UpdateCloseNowButtonContent();
                            }

                            // A closed position shows its final close price and profit, hides
                            // early close, and labels the ring by the sign of Profit.
                            if (_positionInfo.CloseTime != DateTime.MinValue)
                            {
                                pricesProfit = String.Format("{0:N2}", _positionInfo.Profit);

                                textblockCurrentPrice.Text = _positionInfo.ClosePrice.ToString(_priceFormat);
                                buttonClosePosition.Visibility = Visibility.Hidden;
                                this.textblockWinLoss.Visibility = Visibility.Hidden;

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
                                // An open position takes its price from the last cached tick, so a
                                // price shows before the next tick event.
                                var currentTick = ApplicationController.Instance.ProfitCalculator.GetLastTick(_positionInfo.Symbol);

                                if (currentTick != null)
                                {
                                    UpdatePrice(currentTick.Bid, currentTick.Ask);
                                }
                            }

                            // For an open position pricesProfit is empty, so the payout stays
                            // blank until the next timer tick fills it.
                            textblockPayout.Text = pricesProfit;
                            textblockPayout.Foreground = textblockCurrentPrice.Foreground;
                        }
                        else //probably position not exist anymore
                        {
                            // The ring is zeroed when no position came back.
                            roundProgress.TotalSeconds = 0;
                            roundProgress.CurrentSeconds = 0;
                        }
                    }));
                }
                catch (Exception ex)
                {
                    // The error dialog is queued on the UI thread; the window closes after the
                    // user dismisses it.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        this.ProcessInitializePositionError(ex);
                    }));

                    return;
                }
            });
        }

        /// <summary>
        /// Any load error, including a lost connection, shows its message and then closes the
        /// window.
        /// </summary>
        private void ProcessInitializePositionError(Exception ex)
        {
            MessageBox.Show(this, ex.Message, Strings.GEN_Error, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            this.Close();
        }

        private void buttonClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void buttonClosePosition_Click(object sender, RoutedEventArgs e)
        {
            if (_positionInfo != null)
            {
                // Pausing the timer stops countdown and button updates and, because the tick
                // handler checks the timer, freezes the price while the close request runs.
                this._refreshTimerUI.Stop();
                string errorMessage = null;

                this.buttonClosePosition.IsEnabled = false;

                System.Threading.ThreadPool.QueueUserWorkItem((wi) =>
                {
                    try
                    {
                        // MTPositionId, not the displayed _positionId, identifies the position to
                        // close.
                        ApplicationController.Instance.CloseBinaryPosition(_positionInfo.MTPositionId);
                    }
                    catch (System.ServiceModel.FaultException<TradePlatformAdapter.Objects.ServiceFaultInfo> ex)
                    {
                        // FaultException carries its message in Detail; other exceptions use their
                        // own Message.
                        errorMessage = ex.Detail.Message;
                    }
                    catch (Exception ex)
                    {
                        errorMessage = ex.Message;
                    }

                    System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        if (errorMessage == null)
                        {
                            // On success the position is reloaded, and because the timer is still
                            // stopped, the load waits for the close time to appear.
                            this.InitializePositionInfo();
                        }
                        else
                        {
                            MessageBox.Show(this, errorMessage, Strings.GEN_Error, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                            // On failure the timer resumes, and the next refresh re-enables the
                            // button where the mode allows it.
                            this._refreshTimerUI.Start();
                        }
                    }));
                });
            }
        }

        /// <summary>
        /// Returns true for a projected win, false for a loss, and null for a draw or when no
        /// position is loaded, judged from _currentPrice.
        /// </summary>
        private bool? GetPositionWinState()
        {
            if (_positionInfo == null)
            {
                return null;
            }

            switch (this._positionInfo.PositionType)
            {
                case BinaryPositionType.Up:
                    // For Up and Down, a price within 0.000005 of the open price counts as a draw.
                    if (Math.Abs(_currentPrice - this._positionInfo.OpenPrice) < 0.000005)
                    {
                        return null;
                    }
                    else if (_currentPrice > _positionInfo.OpenPrice)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                case BinaryPositionType.Down:
                    if (Math.Abs(_currentPrice - this._positionInfo.OpenPrice) < 0.000005)
                    {
                        return null;
                    }
                    else if (_currentPrice < _positionInfo.OpenPrice)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                case BinaryPositionType.Big:
                    // Big and Small read the last shown decimal digit. With precision 5, 1.23456
                    // becomes 12345.6, and the fraction 0.6 times 10 rounds to 6. Big wins on 5 to
                    // 9 and Small on 0 to 4; rounding absorbs floating error such as 0.59999.
                    double powBig = Math.Pow(10, _symbolInfo.Precision - 1);
                    double currentPriceBig = _currentPrice * powBig;
                    int decimalPartBig = (int)Math.Round((currentPriceBig - ((int)currentPriceBig)) * 10) % 10;
                    if (decimalPartBig >= 5)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                case BinaryPositionType.Small:
                    double powSmall = Math.Pow(10, _symbolInfo.Precision - 1);
                    double currentPriceSmall = _currentPrice * powSmall;
                    int decimalPartSmall = (int)Math.Round((currentPriceSmall - ((int)currentPriceSmall)) * 10) % 10;
                    if (decimalPartSmall < 5)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                case BinaryPositionType.Even:
                    // Even and Odd use the parity of the price counted in its smallest unit: at
                    // precision 5, 1.23456 becomes 123456, which is even.
                    double powEven = Math.Pow(10, _symbolInfo.Precision);
                    int decimalPartEven = (int)Math.Round(_currentPrice * powEven);
                    if (decimalPartEven % 2 == 0)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }

                case BinaryPositionType.Odd:
                    double powOdd = Math.Pow(10, _symbolInfo.Precision);
                    int decimalPartOdd = (int)Math.Round(_currentPrice * powOdd);
                    if (decimalPartOdd % 2 != 0)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
            }

            // Position types not handled above return null, which callers treat as a draw.
            return null;
        }

        private string PositionTypeToString(TradePlatformAdapter.Objects.BinaryPositionType positionType)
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
            }

            // Types without a localized label show their enum name.
            return positionType.ToString();
        }
    }
}
