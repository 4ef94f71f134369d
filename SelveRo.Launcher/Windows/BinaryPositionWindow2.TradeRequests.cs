/*
 * Sends binary-option trade requests from this window and waits for their results.
 * OpenBinaryPosition checks the investment, expiration and price inputs from the window's
 * controls, then routes to a range, market, roller or pending request. Each server call goes
 * through ApplicationController on a thread-pool task so the UI thread stays responsive, and once
 * the await returns, the result is applied only if the window is still loaded. OpenPosition,
 * OpenRangePosition and CreatePendingOrder share one pattern: on success they store the last
 * parameters, switch the view to the new trade and refresh the open-trade list; on failure they
 * rethrow a localized ApplicationException.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using Microsoft.Expression.Drawing.Core;
using Microsoft.Expression.Shapes;
using SelveRo.Launcher.Controllers;
using SelveRo.Launcher.Windows.Controls;
using SelveRo.Launcher.Controls;
using SelveRo.Launcher.Model;
using SelveRo.Launcher.ViewModel.Converter;
using System.Windows.Media.Animation;
using SelveRo.Launcher.Proxy;
using SelveRo.Launcher.Utility;
using System.Threading;
using SelveRo.Launcher.Localization;
using TradePlatformAdapter.Objects;

namespace SelveRo.Launcher.Windows
{
    /// <summary>
    /// Interaction logic for BinaryPositionWindow2.xaml
    /// </summary>
    public partial class BinaryPositionWindow2 : Window
    {
        #region Async procedures and Tasks

        /// <summary>
        /// Polls the position on a background task every 500 ms until its CloseTime differs from
        /// DateTime.MinValue, then completes. Whenever a lookup returns null, the task faults with
        /// the connection-lost message.
        /// </summary>
        private async System.Threading.Tasks.Task OpenBinaryChartToView(SelveRo.Launcher.Model.BinaryTradeModel tradeModel)
        {
            await Task.Run(delegate()
            {
                BinaryPositionInfo positionInfo = ApplicationController.Instance.GetBinaryPosition(tradeModel.TradeId);
                if (positionInfo == null)
                    throw new Exception(Strings.MSG_ConnectionLost);

                // There is no timeout: the loop ends only when a close time appears or a lookup
                // returns null.
                while (positionInfo.CloseTime == DateTime.MinValue)
                {
                    Thread.Sleep(500);
                    positionInfo = ApplicationController.Instance.GetBinaryPosition(tradeModel.TradeId);
                    if (positionInfo == null)
                        throw new Exception(Strings.MSG_ConnectionLost);
                }
            });
        }

        /// <summary>
        /// Being async void, this method catches its own errors and shows them in a message box. It
        /// only acts on a loaded trade that is not pending.
        /// </summary>
        private async void ClosePosition()
        {
            if (_tradeModel != null && !_tradeModel.IsPending)
            {
                // The button is disabled before the request is sent, so a second click cannot
                // issue another close while the first is in flight.
                buttonClosePosition.IsEnabled = false;

                try
                {
                    // _tradeModel is read inside the lambda on the pool thread, so the field's
                    // value at that moment is the one sent.
                    await Task.Run(() => ApplicationController.Instance.CloseBinaryPosition(_tradeModel.TradeId));

                    // The window may have been closed during the await, so UI updates happen only
                    // while it is still loaded.
                    if (IsLoaded)
                    {
                        datagridPositions.SelectedItem = null;
                        InitializeClosedPosition(_tradeModel);
                    }
                }
                catch (System.ServiceModel.FaultException<ServiceFaultInfo> ex)
                {
                    if (IsLoaded)
                    {
                        // This catch must come before the general one, because FaultException
                        // derives from Exception. The fault detail carries a message that the
                        // controller localizes.
                        string message = ApplicationController.Instance.GetLocalizedMessage(ex.Detail.Message);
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

        /// <summary>
        /// Every failed check throws ApplicationException and leaves reporting to the caller. No
        /// request is sent until all checks for the chosen type pass.
        /// </summary>
        private async Task OpenBinaryPosition(BinaryPositionType positionType)
        {
            textblockStatus.Text = string.Empty;

            double investment;
            if (!double.TryParse(comboboxInvestment.Text, out investment))
                throw new ApplicationException(Strings.MSG_InvestmentMustBeNumber);

            if (investment <= 0)
                throw new ApplicationException(Strings.MSG_WrongValueOfInvestment);

            BinaryExpirationModel expiration = comboboxExpiration.SelectedItem as BinaryExpirationModel;

            if (expiration == null)
                throw new ApplicationException(Strings.MSG_WrongValueOfExpiration);

            if (positionType == BinaryPositionType.Range)
            {
                if (expiration.ExpirationType != BinaryExpirationType.Range)
                    throw new ApplicationException(Strings.MSG_WrongValueOfExpiration);

                if (!updownPriceMin.Value.HasValue)
                    throw new ApplicationException(Strings.MSG_WrongMinimumPrice);

                if (!updownPriceMax.Value.HasValue)
                    throw new ApplicationException(Strings.MSG_WrongMaximumPrice);

                // Prices are rounded to the symbol precision first, so that the point arithmetic
                // below works on quoted values.
                double priceMin = Math.Round(updownPriceMin.Value.Value, _symbolInfo.Precision);
                double priceMax = Math.Round(updownPriceMax.Value.Value, _symbolInfo.Precision);

                // The band width is measured in points. For example, with Multiply 100000, min
                // 1.10000 and max 1.10250 give 110250 - 110000 = 250 points, which must lie within
                // RangeMin..RangeMax.
                int range = (int)Math.Round(priceMax * _symbolInfo.Multiply) - (int)Math.Round(priceMin * _symbolInfo.Multiply);
                if ((range < 0) || (range < expiration.RangeExpiration.RangeMin))
                    throw new ApplicationException(String.Format(Strings.MSG_WrongMinimumRange, expiration.RangeExpiration.RangeMin));
                if (range > expiration.RangeExpiration.RangeMax)
                    throw new ApplicationException(String.Format(Strings.MSG_WrongMaximumRange, expiration.RangeExpiration.RangeMax));

                // The offset is the distance in points from the current price to the nearer band
                // edge. For example, with price 1.10100 inside the band 1.10000-1.10250, the else
                // branch gives (1.10100 - 1.10250) * 100000 = -150, which fails any RangeOffset of
                // zero or more.
                int offset = 0;
                if (priceMin >= _currentPrice)
                    offset = (int)Math.Round((priceMin - _currentPrice) * _symbolInfo.Multiply);
                else
                    offset = (int)Math.Round((_currentPrice - priceMax) * _symbolInfo.Multiply);

                if (offset < expiration.RangeExpiration.RangeOffset)
                    throw new ApplicationException(String.Format(Strings.MSG_WrongRangeOffset, expiration.RangeExpiration.RangeOffset));

                await OpenRangePosition(_symbolInfo.Symbol, investment, expiration.PeriodSeconds, priceMin, priceMax);
            }
            else
            {
                // The period and payout are captured before the refresh, so that a change made on
                // the server can be detected afterwards.
                int prevPeriodSecond = expiration.PeriodSeconds;
                int prevProfit = expiration.BinaryExpiration.Profit;

                // The refresh can replace the combobox items, so the selection is read again
                // below.
                await RefreshExpirations();

                expiration = comboboxExpiration.SelectedItem as BinaryExpirationModel;
                if ((expiration == null) || (expiration.BinaryExpiration.PeriodSeconds != prevPeriodSecond))
                    throw new ApplicationException(Strings.MSG_WrongValueOfExpiration);

                // If the payout differs from what the user saw, they are asked to confirm.
                // Choosing No returns without opening anything or raising an error.
                if (expiration.BinaryExpiration.Profit != prevProfit)
                {
                    var dialogMessageResult = MessageBox.Show(
                        String.Format(Strings.MSG_PayoutHasBeenChanged, prevProfit, expiration.BinaryExpiration.Profit),
                        Strings.GEN_Warning, MessageBoxButton.YesNo, MessageBoxImage.Warning); 
                    if (dialogMessageResult == MessageBoxResult.No)
                        return;
                }

                // Order types other than Market, Roller and Pending fall through every branch and
                // send nothing.
                BinaryOpenOrderType openOrderType = (BinaryOpenOrderType)comboboxOrderType.SelectedItem;
                if (openOrderType == BinaryOpenOrderType.Market)
                    await OpenPosition(_symbolInfo.Symbol, investment, expiration.PeriodSeconds, positionType);
                else
                    if (openOrderType == BinaryOpenOrderType.Roller)
                    {
                        // Both stop balances must be set and positive, and the maximum must be
                        // strictly greater than the minimum.
                        if (!updownMinBalanceStop.Value.HasValue || (updownMinBalanceStop.Value <= 0) ||
                            !updownMaxBalanceStop.Value.HasValue || (updownMaxBalanceStop.Value <= 0) ||
                            (updownMaxBalanceStop.Value <= updownMinBalanceStop.Value))
                        {
                            throw new ApplicationException("Wrong stop balance value.");
                        }

                        BinaryTradeRollerModel tradeRoller = new BinaryTradeRollerModel(_symbolInfo, positionType, investment, expiration.PeriodSeconds,
                            updownMinBalanceStop.Value.Value, updownMaxBalanceStop.Value.Value);

                        try
                        {
                            ApplicationController.Instance.AddBinaryTradeRoller(tradeRoller);
                            this.SwitchToViewPositionRoller(tradeRoller);
                        }
                        catch (Exception ex)
                        {
                            // If registering the roller or switching the view throws,
                            // StopBinaryTradeRoller is called on the same model before the error
                            // is rethrown with a localized message.
                            ApplicationController.Instance.StopBinaryTradeRoller(tradeRoller);
                            throw new ApplicationException(ApplicationController.Instance.GetLocalizedMessage(ex.Message));
                        }
                    }
                    else
                        if (openOrderType == BinaryOpenOrderType.Pending)
                        {
                            // An execution price must be entered and be greater than zero.
                            if ((updownExecutionPrice.Value == null) ||
                                (updownExecutionPrice.Value <= 0))
                            {
                                throw new ApplicationException(Strings.MSG_WrongExecutionPrice);
                            }

                            // The distance from the current price must reach LimitStopLevel
                            // points. For example, with price 1.10000, execution price 1.10030 and
                            // Multiply 100000, the distance is 30 points; a level of 50 gives 30 -
                            // 50 < 0, so the order is rejected.
                            double priceDistance = Math.Abs(_currentPrice - updownExecutionPrice.Value.Value);
                            if ((long)Math.Round(priceDistance * _symbolInfo.Multiply) - (long)_symbolInfo.LimitStopLevel < 0)
                                throw new ApplicationException(String.Format(Strings.MSG_ExecutionPriceLimitLevel, _symbolInfo.LimitStopLevel));

                            await CreatePendingOrder(_symbolInfo.Symbol, investment, updownExecutionPrice.Value.Value, expiration.PeriodSeconds, positionType);
                        }
            }
        }

        private async Task OpenPosition(string symbol, double investment, int period, BinaryPositionType positionType)
        {
            try
            {
                SelveRo.Proxy.BinaryPositionData positionData = null;

                await System.Threading.Tasks.Task.Run(delegate()
                {
                    // The overload depends on _customBinaryExpiration. When it is null, the
                    // standard request is sent. A non-empty ExpirationGuid sends the request by
                    // guid. An empty guid sends explicit win and loss payout percentages instead.
                    if (_customBinaryExpiration == null)
                    {
                        positionData = ApplicationController.Instance.OpenBinaryPosition(symbol, investment, period, positionType);
                    }
                    else
                    {
                        if (_customBinaryExpiration.ExpirationGuid != Guid.Empty)
                            positionData = ApplicationController.Instance.OpenBinaryPosition(symbol, investment, period, positionType, _customBinaryExpiration.ExpirationGuid);
                        else
                            positionData = ApplicationController.Instance.OpenBinaryPosition(symbol, investment, period, positionType, _customBinaryExpiration.WinPayoutPercent, _customBinaryExpiration.LossPayoutPercent);
                    }

                    // The field is cleared only after a call returns, so a custom expiration
                    // applies to one request. If the call throws, this line is skipped and the
                    // field keeps its value.
                    _customBinaryExpiration = null;
                });

                // If the window has been unloaded, the result is dropped without switching views,
                // and a null result is not reported.
                if (IsLoaded)
                {
                    if (positionData != null)
                    {
                        ApplicationController.Instance.SetBoLastParams(symbol, GetCurrentBinaryGameType(), investment, period);
                        SwitchToViewPosition(positionData.Id);
                        ApplicationController.Instance.RefreshOpenedBinaryTrades();
                    }
                    else
                    {
                        // A null result is treated as quotes being off. This throw is caught by
                        // the handler below and passes through localization like any other error.
                        throw new ApplicationException(Strings.MSG_OffQuotes);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception, including the ones thrown above, is replaced by an
                // ApplicationException whose text is the controller's localization of the original
                // message.
                throw new ApplicationException(ApplicationController.Instance.GetLocalizedMessage(ex.Message));
            }
        }

        /// <summary>
        /// Follows the same pattern as OpenPosition, but sends the min/max band and switches the
        /// view by the returned MTPositionId.
        /// </summary>
        private async Task OpenRangePosition(String symbol, double investment, int period, double priceMin, double priceMax)
        {
            try
            {
                BinaryPositionInfo positionInfo = null;

                await System.Threading.Tasks.Task.Run(delegate()
                {
                    positionInfo = ApplicationController.Instance.OpenBinaryRangePosition(symbol, investment,
                        period, priceMin, priceMax);
                });

                if (IsLoaded)
                {
                    if (positionInfo != null)
                    {
                        ApplicationController.Instance.SetBoLastParams(symbol, GetCurrentBinaryGameType(), investment, period);
                        SwitchToViewPosition(positionInfo.MTPositionId);
                        ApplicationController.Instance.RefreshOpenedBinaryTrades();
                    }
                    else
                    {
                        throw new ApplicationException(Strings.MSG_OffQuotes);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException(ApplicationController.Instance.GetLocalizedMessage(ex.Message));
            }
        }

        /// <summary>
        /// Follows the same pattern as OpenPosition for a pending order at the given execution
        /// price, and switches the view by the returned MTOrderId.
        /// </summary>
        private async Task CreatePendingOrder(String symbol, double investment, double price, int period, BinaryPositionType positionType)
        {
            try
            {
                BinaryPendingOrderInfo pendingOrder = null;

                await System.Threading.Tasks.Task.Run(delegate()
                {
                    pendingOrder = ApplicationController.Instance.CreateBinaryPendingOrder(symbol, investment,
                        price, period, positionType);
                });

                if (IsLoaded)
                {
                    if (pendingOrder != null)
                    {
                        ApplicationController.Instance.SetBoLastParams(symbol, GetCurrentBinaryGameType(), investment, period);
                        SwitchToViewPosition(pendingOrder.MTOrderId);
                        ApplicationController.Instance.RefreshOpenedBinaryTrades();
                    }
                    else
                    {
                        throw new ApplicationException(Strings.MSG_OffQuotes);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException(ApplicationController.Instance.GetLocalizedMessage(ex.Message));
            }
        }

        #endregion
    }
}
