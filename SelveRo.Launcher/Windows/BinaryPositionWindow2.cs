/*
 * This code drives the binary-trade window: it moves the window between up/down entry, range
 * entry, single-position view and roller view by showing and hiding grids and panels. It also
 * keeps the payout figures, the two range lines on tickChart2 and the trade buttons in step with
 * the inputs. Choosing an expiration clears _customBinaryExpiration and rebuilds
 * _exchangeExpirations. GetPayoutPercent and GetPayoutLossPercent read that state together with
 * the price up-downs, and UpdatePayout turns the result into displayed text. Trade clicks read the
 * symbol, investment and expiration from the controls, then call the selected exchange provider
 * through OpenPosition, OpenRangePosition or CreatePendingOrder, disabling controls during the
 * call and re-enabling them when an exception is caught.
 */
using FxLite.Terminal.Controls;
using FxLite.Terminal.Controls.TickChart;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TradePlatformAdapter.Objects;
using TradePlatformAdapter.Objects.ExchangeProviders;
using SelveRo.Launcher.Controllers;
using SelveRo.Launcher.Model;
using System.Collections.Specialized;
using System.Threading.Tasks;
using SelveRo.Launcher.Utilities;
using SelveRo.Launcher.Localization;

namespace SelveRo.Launcher.Windows
{
    public partial class BinaryPositionWindow2 : Window
    {
        #region Range controls

        /// <summary>
        /// Hides the up/down grid and the order-type selector, and resets the order type to index
        /// 0, the index OpenPosition treats as an immediate open. On first use it also creates the
        /// chart lines, seeds the range prices and loads or swaps in the range expiration list.
        /// </summary>
        void SwitchToRangeView()
        {
            gridOpenBinaryPosition.Visibility = Visibility.Collapsed;
            gridOpenRangeBinaryPosition.Visibility = Visibility.Visible;

            textblockOrderType.Visibility = Visibility.Collapsed;
            comboboxOrderType.Visibility = Visibility.Collapsed;
            comboboxOrderType.SelectedIndex = 0;

            //Chart initialization
            if (tickChart2.HorizontalLines.Count == 0)
            {
                // The lines are created only once. Index 0 is the min line and index 1 the max
                // line, and the value-changed handlers and comboboxExpiration_SelectionChanged
                // rely on that order when they index HorizontalLines[0] and [1].
                HorizontalLine minLine = new HorizontalLine
                {
                    ShowAlways = true,
                    Stroke = Brushes.LightGreen,
                    StrokeThickness = 1.0,
                    Value = 0,
                    ValueFontSize = 12,
                    ValueDrawStyle = HorizontalLineValueDrawStyle.BelowLineAtRight,
                    Header = Strings.GEN_Range + ": " + Strings.GEN_MinPrice,
                    HeaderFontSize = 12,
                    HeaderDrawStyle = HorizontalLineHeaderDrawStyle.BelowLineAtLeft
                };
                HorizontalLine maxLine = new HorizontalLine
                {
                    ShowAlways = true,
                    Stroke = Brushes.LightGreen,
                    StrokeThickness = 1.0,
                    Value = 0,
                    ValueFontSize = 12,
                    ValueDrawStyle = HorizontalLineValueDrawStyle.AboveLineAtRight,
                    Header = Strings.GEN_Range + ": " + Strings.GEN_MaxPrice,
                    HeaderFontSize = 12,
                    HeaderDrawStyle = HorizontalLineHeaderDrawStyle.AboveLineAtLeft
                };
                tickChart2.HorizontalLines.Add(minLine);
                tickChart2.HorizontalLines.Add(maxLine);
            }

            // Both lines start at Value 0, so a zero min line means the range prices were never
            // seeded. If the chart has no price yet, InitializeRangeValues does nothing and this
            // check runs again on the next switch.
            if (tickChart2.HorizontalLines[0].Value == 0)
            {
                //Range control min/max values initialization
                InitializeRangeValues();
            }

            // A null list means the range expirations have not been loaded, and
            // InitializeRangeExpirations handles the first fill. Otherwise the existing list is
            // swapped in below, keeping the selected period.
            if (_rangeExpirations == null)
            {
                InitializeRangeExpirations();
            }
            else
            {
                //После инициализации выполняются стандартные действия выбора таймфреймов
                int prevSelectedPeriod = 0;
                // The previous period is read before ItemsSource is replaced, so a matching period
                // can be reselected in the new list. For example, a 60-second up/down expiry
                // becomes the 60-second range expiry. With nothing selected the period stays 0,
                // which falls back to the first item unless some item has a 0-second period.
                if (comboboxExpiration.SelectedItem != null)
                {
                    prevSelectedPeriod = (comboboxExpiration.SelectedItem as BinaryExpirationModel).PeriodSeconds;
                }

                comboboxExpiration.ItemsSource = _rangeExpirations;

                var prevSelectedItem = _rangeExpirations.FirstOrDefault(exp => exp.PeriodSeconds == prevSelectedPeriod);
                if (prevSelectedItem != null)
                {
                    comboboxExpiration.SelectedItem = prevSelectedItem;
                }
                else
                {
                    comboboxExpiration.SelectedIndex = 0;
                }
            }
        }

        /// <summary>
        /// Seeds the range up-downs from tickChart2.MaxValue. For example, MaxValue 1.2000 with
        /// PointSize 0.0001 gives max 1.2005 and min 1.1995. A non-positive value leaves both
        /// controls unchanged.
        /// </summary>
        private void InitializeRangeValues()
        {
            var lastPrice = tickChart2.MaxValue;
            if (lastPrice > 0)
            {
                // The defaults sit around the last price, max 5 points above and min 5 points
                // below, giving a 10-point band that overlaps the recent prices. Max is set first,
                // so the min handler clamps against the new max.
                updownPriceMax.Value = lastPrice + _symbolInfo.PointSize * 5;
                updownPriceMin.Value = lastPrice - _symbolInfo.PointSize * 5;
            }
        }

        #endregion


        /// <summary>
        /// Shows the up/down grid and the order-type selector. When _binaryExpirations is not
        /// loaded yet, only the visibility changes and the expiration list is left as it is.
        /// Otherwise the list is swapped in, and the previous period is reselected as in
        /// SwitchToRangeView.
        /// </summary>
        void SwitchToUpDownView()
        {
            gridOpenBinaryPosition.Visibility = Visibility.Visible;
            gridOpenRangeBinaryPosition.Visibility = Visibility.Collapsed;

            textblockOrderType.Visibility = Visibility.Visible;
            comboboxOrderType.Visibility = Visibility.Visible;
            comboboxOrderType.SelectedIndex = 0;

            if (_binaryExpirations == null)
            {
                return;
            }

            int prevSelectedPeriod = 0;
            if (comboboxExpiration.SelectedItem != null)
            {
                prevSelectedPeriod = (comboboxExpiration.SelectedItem as BinaryExpirationModel).PeriodSeconds;
            }

            comboboxExpiration.ItemsSource = _binaryExpirations;

            var prevSelectedItem = _binaryExpirations.FirstOrDefault(exp => exp.PeriodSeconds == prevSelectedPeriod);
            if (prevSelectedItem != null)
            {
                comboboxExpiration.SelectedItem = prevSelectedItem;
            }
            else
            {
                comboboxExpiration.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Stores _positionId for buttonClosePosition_Click, hides both entry grids and shows the
        /// single-position detail panels with the progress indicator. The roller panel and the stop
        /// button are hidden.
        /// </summary>
        void SwitchToViewPosition(ulong positionId)
        {
            _positionId = positionId;

            gridOpenBinaryPosition.Visibility = Visibility.Collapsed;
            gridOpenRangeBinaryPosition.Visibility = Visibility.Collapsed;
            gridViewBinaryPosition.Visibility = Visibility.Visible;

            panelPositionDetails1.Visibility = Visibility.Visible;
            panelPositionDetails2.Visibility = Visibility.Visible;
            panelPositionDetails3.Visibility = Visibility.Visible;
            panelPositionsRollerDetails.Visibility = Visibility.Collapsed;

            roundProgress.Visibility = Visibility.Visible;
            buttonBack.Visibility = Visibility.Visible;
            buttonCompactView.Visibility = Visibility.Collapsed;
            buttonStopRoller.Visibility = Visibility.Collapsed;
            gridOpenPositionParams.Visibility = Visibility.Collapsed;

            // The chart spans one grid row here and two rows in the roller view, where the
            // position detail panels are collapsed.
            Grid.SetRowSpan(tickChart3, 1);
        }

        /// <summary>
        /// Shows the roller details in place of the position panels and binds them by setting
        /// DataContext to the roller. The stop button is re-enabled each time this view is entered.
        /// _positionId is left unchanged, and the roller becomes the current trade model.
        /// </summary>
        void SwitchToViewPositionRoller(BinaryTradeRollerModel tradeRoller)
        {
            gridOpenBinaryPosition.Visibility = Visibility.Collapsed;
            gridOpenRangeBinaryPosition.Visibility = Visibility.Collapsed;
            gridViewBinaryPosition.Visibility = Visibility.Visible;

            panelPositionDetails1.Visibility = Visibility.Collapsed;
            panelPositionDetails2.Visibility = Visibility.Collapsed;
            panelPositionDetails3.Visibility = Visibility.Collapsed;
            panelPositionsRollerDetails.Visibility = Visibility.Visible;

            roundProgress.Visibility = Visibility.Collapsed;
            buttonBack.Visibility = Visibility.Visible;
            buttonCompactView.Visibility = Visibility.Collapsed;
            buttonStopRoller.Visibility = Visibility.Visible;
            buttonStopRoller.IsEnabled = true;
            gridOpenPositionParams.Visibility = Visibility.Collapsed;

            panelPositionsRollerDetails.DataContext = tradeRoller;
            Grid.SetRowSpan(tickChart3, 2);

            SetCurrentTradeModel(tradeRoller);
        }

        /// <summary>
        /// Clears _positionId and _tradeModel so no earlier position is referenced, shows the entry
        /// grid and re-enables all entry controls. It then switches to the up/down view before
        /// filling the symbol list and refreshing the payout text.
        /// </summary>
        void SwitchToOpenPosition()
        {
            _positionId = 0;
            _tradeModel = null;

            gridViewBinaryPosition.Visibility = Visibility.Collapsed;
            gridOpenBinaryPosition.Visibility = Visibility.Visible;
            gridOpenPositionParams.Visibility = Visibility.Visible;
            buttonBack.Visibility = Visibility.Hidden;
            buttonClosePosition.Visibility = Visibility.Hidden;
            textblockWinLoss.Visibility = Visibility.Hidden;
            buttonCompactView.Visibility = Visibility.Visible;

            buttonClosePosition.Visibility = Visibility.Hidden;
            textblockWinLoss.Visibility = Visibility.Hidden;

            EnableTradeOpenControls(true);

            SwitchToUpDownView();
            comboboxOrderType.SelectedIndex = 0;

            //Initialization of combo boxes
            InitializeBinarySymbols();
            UpdatePayout();
        }

        #region Control event handlers

        /// <summary>
        /// Turns every entry input and all three trade buttons on or off together.
        /// comboboxInvestment_TextChanged can later disable the buttons on its own when the amount
        /// is invalid.
        /// </summary>
        private void EnableTradeOpenControls(bool enabled)
        {
            comboboxOrderType.IsEnabled = enabled;
            comboboxInvestment.IsEnabled = enabled;
            comboboxExpiration.IsEnabled = enabled;
            updownExecutionPrice.IsEnabled = enabled;
            updownMaxBalanceStop.IsEnabled = enabled;
            updownMinBalanceStop.IsEnabled = enabled;
            updownPriceMin.IsEnabled = enabled;
            updownPriceMax.IsEnabled = enabled;
            EnableTradeButton(buttonUp, enabled);
            EnableTradeButton(buttonDown, enabled);
            EnableTradeButton(buttonBuyRange, enabled);
        }

        /// <summary>
        /// The UpDown, EvenOdd and BigSmall types share the same two buttons and the same view;
        /// only the captions change. The Even and Big buttons therefore still send
        /// BinaryPositionType.Up, and Odd and Small send Down. The Range type switches to the range
        /// grid, and any type not listed leaves the view as it is.
        /// </summary>
        private void comboboxBinaryGameType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var gameType = GetCurrentBinaryGameType();
            switch (gameType)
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
        /// The three trade buttons are enabled only when the text parses as a number greater than
        /// zero. For example, "100" enables them while "0" or "abc" disables them. The payout is
        /// refreshed either way.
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
                comboboxInvestment.SelectedIndex = -1;  //Default value for tab doesn't get updated, and focus jumps over in place of input
            }
            UpdatePayout();
        }

        /// <summary>
        /// Each new selection drops any custom payout and rebuilds _exchangeExpirations. Range
        /// expirations reconfigure the chart lines, other expirations collect the payout entries,
        /// and with no selection the percent texts are zeroed.
        /// </summary>
        private void comboboxExpiration_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _customBinaryExpiration = null;
            _exchangeExpirations.Clear();

            var expiration = comboboxExpiration.SelectedItem as BinaryExpirationModel;
            if (expiration != null)
            {
                if (expiration.ExpirationType == BinaryExpirationType.Range)
                {
                    // Running the min handler with null arguments pushes the current min price
                    // onto its line. It also re-clamps the max price to the newly selected
                    // expiration's width limits.
                    updownPriceMin_ValueChanged(null, null);

                    //Chart initialization
                    if (expiration.RangeExpiration.RangeMin == 0 &&
                        expiration.RangeExpiration.RangeMax == 0)
                    {
                        tickChart2.HorizontalLines[1].Header = Strings.GEN_PredictedPrice;
                        tickChart2.HorizontalLines[0].ValueDrawStyle = HorizontalLineValueDrawStyle.None;
                        tickChart2.HorizontalLines[0].HeaderDrawStyle = HorizontalLineHeaderDrawStyle.None;
                    }
                    else
                    {
                        tickChart2.HorizontalLines[1].Header = Strings.GEN_Range + ": " + Strings.GEN_MaxPrice;
                        tickChart2.HorizontalLines[0].ValueDrawStyle = HorizontalLineValueDrawStyle.BelowLineAtRight;
                        tickChart2.HorizontalLines[0].HeaderDrawStyle = HorizontalLineHeaderDrawStyle.BelowLineAtLeft;
                    }

                    tickChart2.InvalidateMeasure();
                }
                else
                {
                    // The custom win/loss button is shown only for expirations whose binary
                    // settings allow a custom payout; otherwise it is hidden but keeps its layout
                    // space.
                    buttonCustomWinLossPercent.Visibility = expiration.BinaryExpiration.IsCustomPayoutEnabled
                                ? Visibility.Visible
                                : Visibility.Hidden;

                    // The first entry carries the selected expiration's own profit and loss, with
                    // no owner or GUID. It is followed by entries from other account owners for
                    // the same period that have a non-empty ExpirationGuid; entries owned by
                    // _account are excluded.
                    _exchangeExpirations.Add(new CustomBinaryExpiration
                    {
                        WinPayoutPercent = expiration.BinaryExpiration.Profit,
                        LossPayoutPercent = expiration.BinaryExpiration.Loss
                    });

                    var exchs = _allSymbolExpirations
                        .Where(
                            exp =>
                                exp.PeriodSeconds == expiration.PeriodSeconds &&
                                exp.ExpirationGuid != Guid.Empty &&
                                exp.AccountOwner != _account);
                    foreach (var exch in exchs)
                    {
                        var ce = new CustomBinaryExpiration();
                        ce.AccountOwner = exch.AccountOwner;
                        ce.ExpirationGuid = exch.ExpirationGuid;
                        ce.WinPayoutPercent = exch.Profit;
                        ce.LossPayoutPercent = exch.Loss;
                        ce.MinRate = exch.MinRate;
                        ce.MaxRate = exch.MaxRate;
                        _exchangeExpirations.Add(ce);
                    }
                }

                UpdatePayout();
            }
            else
            {
                // With nothing selected only the percent texts are reset; the payout value text
                // keeps whatever was shown last.
                textblockPayoutPercent.Text = "0";
                textblockPayoutPercent2.Text = "0";
                textblockPayoutPercentLoss.Text = "0";
            }
        }

        /// <summary>
        /// The shown payout is the stake plus the win percent. For example, investment 100 at 80%
        /// gives 180, formatted with MoneyFormat. With no expiration selected the percent is 0, so
        /// the stake itself is shown. An unparsable or non-positive amount shows "-" and leaves the
        /// percent texts unchanged.
        /// </summary>
        private void UpdatePayout()
        {
            double investment;
            if (double.TryParse(comboboxInvestment.Text, out investment) && investment > 0)
            {
                var exp = comboboxExpiration.SelectedItem as BinaryExpirationModel;
                var payoutPercent = exp != null ? GetPayoutPercent(exp) : 0;
                var payoutLossPercent = exp != null ? GetPayoutLossPercent(exp) : 0;
                textblockPayoutPercent.Text = payoutPercent.ToString();
                textblockPayoutPercent2.Text = textblockPayoutPercent.Text;
                textblockPayoutPercentLoss.Text = payoutLossPercent.ToString();
                textblockPayoutValue.Text = (investment * (1 + payoutPercent / 100.0)).ToString(ApplicationController.Instance.MoneyFormat);
                textblockPayoutValue2.Text = textblockPayoutValue.Text;
            }
            else
            {
                textblockPayoutValue.Text = "-";
                textblockPayoutValue2.Text = textblockPayoutValue.Text;
            }
        }

        /// <summary>
        /// Binary expirations return the custom win percent when one is set, otherwise the
        /// expiration's profit. Range expirations convert both prices to integer points and return
        /// 0 when the width is outside [RangeMin, RangeMax]. Within those limits the payout falls
        /// linearly from PayoutRangeMin at RangeMin to PayoutRangeMax at RangeMax. Any other
        /// expiration type returns 0.
        /// </summary>
        private int GetPayoutPercent(BinaryExpirationModel expirationModel)
        {
            if (expirationModel.ExpirationType == BinaryExpirationType.Binary)
            {
                return _customBinaryExpiration == null
                    ? expirationModel.BinaryExpiration.Profit
                    : _customBinaryExpiration.WinPayoutPercent;
            }
            else if (expirationModel.ExpirationType == BinaryExpirationType.Range)
            {
                if (updownPriceMin.Value == null || updownPriceMax.Value == null) return 0;
                // Multiply turns a price into whole points. For example, 1.23456 × 100000 =
                // 123456, and rounding absorbs floating-point error before the cast.
                int rangeMin = (int)Math.Round(updownPriceMin.Value.Value * _symbolInfo.Multiply);
                int rangeMax = (int)Math.Round(updownPriceMax.Value.Value * _symbolInfo.Multiply);
                int range = rangeMax - rangeMin;
                if (range < 0 || range < expirationModel.RangeExpiration.RangeMin || range > expirationModel.RangeExpiration.RangeMax)
                {
                    return 0;
                }
                else
                {
                    // Equal limits would make the slope divide by zero, so a single allowed width
                    // pays PayoutRangeMin directly.
                    if (expirationModel.RangeExpiration.RangeMax == expirationModel.RangeExpiration.RangeMin)
                    {
                        return expirationModel.RangeExpiration.PayoutRangeMin;
                    }
                    // Worked example: RangeMin 10, RangeMax 50, PayoutRangeMin 200, PayoutRangeMax
                    // 40 and a width of 30. Then k = 160 / 40 = 4 and the payout is 200 − 4 × 20 =
                    // 120.
                    double k = (double)(expirationModel.RangeExpiration.PayoutRangeMin - expirationModel.RangeExpiration.PayoutRangeMax) /
                               (double)(expirationModel.RangeExpiration.RangeMax - expirationModel.RangeExpiration.RangeMin);
                    double dPayout = (double)expirationModel.RangeExpiration.PayoutRangeMin - k * (range - expirationModel.RangeExpiration.RangeMin);
                    return (int)Math.Round(dPayout, 0);
                }
            }
            return 0;
        }

        /// <summary>
        /// The binary loss percent follows the same custom-override rule as the win percent. Range
        /// expirations use a fixed PayoutLoss that does not depend on the chosen width.
        /// </summary>
        private int GetPayoutLossPercent(BinaryExpirationModel expirationModel)
        {
            if (expirationModel.ExpirationType == BinaryExpirationType.Binary)
            {
                return _customBinaryExpiration == null
                    ? expirationModel.BinaryExpiration.Loss
                    : _customBinaryExpiration.LossPayoutPercent;
            }
            else if (expirationModel.ExpirationType == BinaryExpirationType.Range)
            {
                return expirationModel.RangeExpiration.PayoutLoss;
            }
            return 0;
        }

        /// <summary>
        /// Event handlers must return void, so async void is used here. Failures from the provider
        /// call are caught inside OpenPosition's full overload.
        /// </summary>
        async void buttonUp_Click(object sender, RoutedEventArgs e)
        {
            await OpenPosition(BinaryPositionType.Up);
        }

        async void buttonDown_Click(object sender, RoutedEventArgs e)
        {
            await OpenPosition(BinaryPositionType.Down);
        }

        /// <summary>
        /// Reads the same inputs as the up/down path, then makes two checks before opening: the
        /// width must fit the expiration's limits, and the chosen band must overlap recent prices.
        /// </summary>
        async void buttonBuyRange_Click(object sender, RoutedEventArgs e)
        {
            var symbol = comboboxSymbols.Text;

            double investment;
            if (!double.TryParse(comboboxInvestment.Text, out investment))
            {
                return;
            }

            var expirationModel = comboboxExpiration.SelectedItem as BinaryExpirationModel;
            if (expirationModel == null)
            {
                return;
            }

            if (updownPriceMin.Value == null || updownPriceMax.Value == null) return;

            int rangeMin = (int)Math.Round(updownPriceMin.Value.Value * _symbolInfo.Multiply);
            int rangeMax = (int)Math.Round(updownPriceMax.Value.Value * _symbolInfo.Multiply);
            int range = rangeMax - rangeMin;
            bool isBadRange = (range < 0 ||
                               range < expirationModel.RangeExpiration.RangeMin ||
                               range > expirationModel.RangeExpiration.RangeMax);
            if (isBadRange)
            {
                MessageBox.Show(Strings.MSG_BadRange, Strings.MSG_RangeRates, MessageBoxButton.OK);
                return;
            }

            // выбран диапазон, найдено минимальное и макс. значение цены открытия внутри диапазона
            OHLCRangeValue rng = _rangeValues.RangeMax > _rangeValues.RangeMin ? _rangeValues : tickChart2.GetPriceRangeByTimeInterval(_currentTimeincrement - 60);
            // The band is rejected when the recent prices lie entirely above max or entirely below
            // min. For example, recent 1.1000–1.1010 against a band of 1.1020–1.1030 fails because
            // 1.1010 <= 1.1020.
            if (rng.RangeMin >= updownPriceMax.Value.Value || rng.RangeMax <= updownPriceMin.Value.Value)
            {
                MessageBox.Show(Strings.MSG_BadRange2, Strings.MSG_RangeRates, MessageBoxButton.OK);
                return;
            }

            await OpenRangePosition(symbol, investment, expirationModel.PeriodSeconds, updownPriceMin.Value.Value, updownPriceMax.Value.Value);
        }

        /// <summary>
        /// After a Yes confirmation, controls are disabled and the position stored by
        /// SwitchToViewPosition is closed, and then the window closes. On an exception the controls
        /// are re-enabled and the error is passed to ExceptionHandler.
        /// </summary>
        async void buttonClosePosition_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var result = MessageBox.Show(Strings.MSG_ConfirmClosePosition, Strings.ERR_ClosingPosition, MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result != MessageBoxResult.Yes)
                {
                    return;
                }

                EnableControls(false);

                await ApplicationController.Instance.SelectedExchangeProvider.CloseBinaryPosition(_positionId);
                Close();
            }
            catch (Exception ex)
            {
                EnableControls(true);
                ExceptionHandler.Handle(ex);
            }
        }

        private void buttonClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Moves the max line, rescales the axis and refreshes the payout, then pulls the min price
        /// so the width stays within the expiration's limits. Example: RangeMin 10, PointSize
        /// 0.0001, Multiply 10000, max 1.2005, min 1.2000. The width of 5 is below 10, so min
        /// becomes 1.1995. Setting min runs the min handler, which moves its line and finds the
        /// width of 10 valid, so it changes nothing more.
        /// </summary>
        private void updownPriceMax_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (tickChart2.HorizontalLines.Count > 0)
            {
                tickChart2.HorizontalLines[1].Value = (double)updownPriceMax.Value;
                tickChart2.AdjustAxis();
                UpdatePayout();
            }

            var expirationModel = comboboxExpiration.SelectedItem as BinaryExpirationModel;
            if (expirationModel != null && expirationModel.ExpirationType == BinaryExpirationType.Range)
            {
                int range = (int)Math.Round(updownPriceMax.Value.Value * _symbolInfo.Multiply) -
                            (int)Math.Round(updownPriceMin.Value.Value * _symbolInfo.Multiply);
                if (range < expirationModel.RangeExpiration.RangeMin)
                {
                    updownPriceMin.Value = updownPriceMax.Value.Value - expirationModel.RangeExpiration.RangeMin * _symbolInfo.PointSize;
                }
                if (range > expirationModel.RangeExpiration.RangeMax)
                {
                    updownPriceMin.Value = updownPriceMax.Value.Value - expirationModel.RangeExpiration.RangeMax * _symbolInfo.PointSize;
                }
            }
        }

        /// <summary>
        /// Mirrors the max handler: it moves the min line, then pushes the max price so the width
        /// fits the limits. It is also called with null arguments from
        /// comboboxExpiration_SelectionChanged to re-clamp after an expiration change.
        /// </summary>
        private void updownPriceMin_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (tickChart2.HorizontalLines.Count > 0)
            {
                tickChart2.HorizontalLines[0].Value = (double)updownPriceMin.Value;
                tickChart2.AdjustAxis();
                UpdatePayout();
            }

            var expirationModel = comboboxExpiration.SelectedItem as BinaryExpirationModel;
            if (expirationModel != null && expirationModel.ExpirationType == BinaryExpirationType.Range)
            {
                int range = (int)Math.Round(updownPriceMax.Value.Value * _symbolInfo.Multiply) -
                            (int)Math.Round(updownPriceMin.Value.Value*_symbolInfo.Multiply);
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

        #region Private methods

        /// <summary>
        /// Returns without any message when the investment text does not parse or no expiration is
        /// selected.
        /// </summary>
        private async Task OpenPosition(BinaryPositionType positionType)
        {
            var symbol = comboboxSymbols.Text;

            double investment;
            if (!double.TryParse(comboboxInvestment.Text, out investment))
            {
                return;
            }

            var expirationModel = comboboxExpiration.SelectedItem as BinaryExpirationModel;
            if (expirationModel == null)
            {
                return;
            }

            await OpenPosition(symbol, investment, expirationModel.PeriodSeconds, positionType);
        }

        /// <summary>
        /// Order-type index 1 places a pending order at the execution price, and any other index
        /// goes to the pending branch as well unless it is 0, which opens immediately. A null
        /// execution price turns into an empty string, which fails to parse and shows the bad-price
        /// message.
        /// </summary>
        private async Task OpenPosition(string symbol, double investment, int period, BinaryPositionType positionType)
        {
            try
            {
                double price = 0;
                if (comboboxOrderType.SelectedIndex == 1)
                {
                    if (!double.TryParse(updownExecutionPrice.Value.ToString(), out price))
                    {
                        MessageBoxFx.Show(Strings.MSG_BadPrice, Strings.MSG_OrderPrice, MessageBoxButton.OK);
                        return;
                    }
                }
                if (comboboxOrderType.SelectedIndex == 0)
                {
                    EnableControls(false);

                    // Win/loss percents are sent only when a custom payout was chosen. Otherwise
                    // null is passed and the provider's defaults apply.
                    var winLossPercent = _customBinaryExpiration != null
                        ? new BinaryWinLossPercent
                        {
                            WinPercent = _customBinaryExpiration.WinPayoutPercent,
                            LossPercent = _customBinaryExpiration.LossPayoutPercent,
                        } : null;

                    await ApplicationController.Instance.SelectedExchangeProvider.OpenBinaryPositionAsync(
                        investment,
                        symbol,
                        period,
                        positionType,
                        winLossPercent,
                        _account);
                    Close();
                }
                else
                {
                    // A pending Up below the current price or a pending Down above it only asks
                    // for confirmation; answering Yes continues with that price.
                    if ((positionType == BinaryPositionType.Up) && (price < _symbolInfo.CurrentPrice.Value))
                    {
                        var result = MessageBoxFx.Show(Strings.MSG_PendingCallMustBeGreaterThanMarket,
                            Strings.MSG_ConfirmOrder,
                            MessageBoxButton.YesNo, MessageBoxImage.Warning);

                        if (result != MessageBoxResult.Yes)
                        {
                            EnableControls(true);
                            return;
                        }
                    }

                    if ((positionType == BinaryPositionType.Down) && (price > _symbolInfo.CurrentPrice.Value))
                    {
                        var result = MessageBoxFx.Show(Strings.MSG_PendingPutMustBeLessThanMarket,
                            Strings.MSG_ConfirmOrder,
                            MessageBoxButton.YesNo, MessageBoxImage.Warning);

                        if (result != MessageBoxResult.Yes)
                        {
                            EnableControls(true);
                            return;
                        }
                    }

                    EnableControls(false);

                    await CreatePendingOrder(symbol, investment, price, period, positionType);
                    Close();
                }
            }
            catch (Exception ex)
            {
                EnableControls(true);
                ExceptionHandler.Handle(ex);
            }
        }

        /// <summary>
        /// The percents are recomputed from the range expiration with this period, using the
        /// current up-down prices, so they match what the window displays. Single throws when no
        /// expiration or more than one expiration has that period, and the catch handles that like
        /// a provider error.
        /// </summary>
        private async Task OpenRangePosition(string symbol, double investment, int period, double priceMin, double priceMax)
        {
            try
            {
                EnableControls(false);
                var winLossPercent = new BinaryWinLossPercent
                {
                    WinPercent = GetPayoutPercent(_rangeExpirations.Single(re => re.PeriodSeconds == period)),
                    LossPercent = GetPayoutLossPercent(_rangeExpirations.Single(re => re.PeriodSeconds == period))
                };
                await ApplicationController.Instance.SelectedExchangeProvider.OpenRangeBinaryPositionAsync(investment, symbol, period, priceMin, priceMax, winLossPercent, _account);
                Close();
            }
            catch (Exception ex)
            {
                EnableControls(true);
                ExceptionHandler.Handle(ex);
            }
        }

        /// <summary>
        /// Maps Up to a Call and Down to a Put. Errors are handled inside this method, which
        /// re-enables the controls.
        /// </summary>
        private async Task CreatePendingOrder(string symbol, double investment, double price, int period, BinaryPositionType positionType)
        {
            try
            {
                await ApplicationController.Instance.SelectedExchangeProvider.CreatePendingOrderAsync(
                    positionType == BinaryPositionType.Up ? BinaryOperation.Call : BinaryOperation.Put,
                    symbol, investment, price, period, _account);
            }
            catch (Exception ex)
            {
                EnableControls(true);
                ExceptionHandler.Handle(ex);
            }
        }

        /// <summary>
        /// The provider lookup runs on a worker thread through Task.Run. The await then resumes in
        /// the caller's context, so the text blocks are set on the UI thread when this is called
        /// from it. The payout value uses the trade's Volume; for example, Volume 50 at 70% gives
        /// 85.
        /// </summary>
        private async void InitializeClosedPosition(BinaryTradeModel tradeModel)
        {
            var winLossPercent = await Task.Run(() =>
            {
                return ApplicationController.Instance.SelectedExchangeProvider.GetBinaryWinLossPercents(tradeModel.AccountOwner,
                        tradeModel.Symbol, tradeModel.Profit, tradeModel.Loss, tradeModel.PeriodSeconds);
            });

            textblockPayoutPercent.Text = winLossPercent.WinPercent.ToString();
            textblockPayoutPercent2.Text = textblockPayoutPercent.Text;
            textblockPayoutPercentLoss.Text = winLossPercent.LossPercent.ToString();
            textblockPayoutValue.Text = (tradeModel.Volume * (1 + winLossPercent.WinPercent / 100.0)).ToString(ApplicationController.Instance.MoneyFormat);
            textblockPayoutValue2.Text = textblockPayoutValue.Text;
        }

        /// <summary>
        /// An Add refreshes the current position, and a Remove refreshes the closed positions. Both
        /// run before the totals are recomputed from the full collection on every change. Open
        /// profit is zeroed here only when no non-pending trades remain; otherwise it is left as it
        /// was.
        /// </summary>
        private void OpenedBinaryTrades_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                //You should modify first the information about last opened position
                RefreshCurrentPosition();
            }

            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                RefreshClosedPositions();
            }

            textblockTotalOpenPositions.Text = ApplicationController.Instance.OpenedBinaryTrades.Count.ToString();
            textblockTotalInvestment.Text = ApplicationController.Instance.OpenedBinaryTrades.Sum(p => p.Volume)
                .ToString(ApplicationController.Instance.MoneyFormat);
            if (ApplicationController.Instance.OpenedBinaryTrades.Count(p => !p.IsPending) == 0)
            {
                textblockTotalOpenProfit.Text = 0d.ToString(ApplicationController.Instance.MoneyFormat);
            }
        }

        /// <summary>
        /// Any change to the roller collection, whether an add, a remove or a reset, updates only
        /// the shown roller count.
        /// </summary>
        private void OpenedBinaryRollers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateRollersCount();
        }

        #endregion
    }
}
