/*
 * Closes a binary trade and loads the closed-trade history, each running its blocking server call
 * on a worker thread and then updating controls only if the window is still loaded. ClosePosition
 * shows a win, loss or draw result and charts a price pair. LoadClosedPositions rebuilds the
 * closed list and its totals for the configured history period.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SelveRo.Launcher.Controllers;
using SelveRo.Launcher.Localization;
using SelveRo.Launcher.Model;
using SelveRo.Launcher.Properties;
using TradePlatformAdapter.Objects;

namespace SelveRo.Launcher.Windows
{
  public partial class BinaryPositionWindow2 : Window
  {
    private async void ClosePosition(BinaryTradeModel tradeModel)
    {
      // Cleared before the await, so the window stops treating this trade as open while the close
      // request is still running; put back if the close fails.
      _tradeModel = null;
      try
      {
        BinaryPositionInfo positionInfo = null;
        // The await resumes on the UI thread, so the control updates below can run directly.
        await Task.Run(() =>
        {
          positionInfo = ApplicationController.Instance.CloseBinaryPosition(tradeModel.TradeId);
        });

        // The window may have closed while the request ran; in that case the result is not shown.
        if (IsLoaded)
        {
          buttonClosePosition.Visibility = Visibility.Hidden;
          textblockWinLoss.Visibility = Visibility.Hidden;

          tradeModel.UpdateAsClosed(positionInfo);

          // The label follows the sign of the profit: zero is a draw, positive is a win in the up
          // brush, and negative is a loss in red.
          if (positionInfo.Profit == 0)
          {
            roundProgress.Text = Strings.GEN_DRAW;
            roundProgress.TextForeground = Brushes.White;
          }
          else if (positionInfo.Profit > 0)
          {
            roundProgress.Text = Strings.GEN_WIN;
            roundProgress.TextForeground = _brushUp;
          }
          else
          {
            roundProgress.Text = Strings.GEN_LOSS;
            roundProgress.TextForeground = Brushes.Red;
          }

          // Both prices start at the close price, and then one of them moves by the latest tick's
          // spread. With close 1.1000, ask 1.1002 and bid 1.1000, an up trade charts 1.1000 to
          // 1.1002, and any other trade charts 1.0998 to 1.1000.
          Double openPrice = positionInfo.ClosePrice;
          Double closePrice = positionInfo.ClosePrice;
          var lastTick = ApplicationController.Instance.TicksCache.GetTicks(positionInfo.Symbol).LastOrDefault();
          if (lastTick != null)
          {
            if (tradeModel.PositionInfo.Up)
            {
              closePrice = openPrice + (lastTick.Ask - lastTick.Bid);
            }
            else
            {
              openPrice = closePrice - (lastTick.Ask - lastTick.Bid);
            }
          }

          tickChart3.AddValue(openPrice, closePrice);
        }
      }
      catch (Exception ex)
      {
        _tradeModel = tradeModel;
        if (IsLoaded)
        {
          String errorMessage = ApplicationController.Instance.GetLocalizedMessage(ex.Message);
          MessageBox.Show(errorMessage, Strings.GEN_Error, MessageBoxButton.OK, MessageBoxImage.Error);
        }
      }
    }

    private async void LoadClosedPositions()
    {
      // Any exception here is swallowed, so the earlier list and totals stay as they were.
      try
      {
				BinaryPositionInfo[] positions = null;
        await Task.Run(() =>
        {
          var serverInfo = ApplicationController.Instance.GetServerInfo();
          // Each period ends at the server's time. A period that matches no case leaves positions
          // null, so nothing below changes.
          switch (ConfigurationController.Instance.HistoryPeriod)
          {
            case HistoryPeriod.D1:
              positions = ApplicationController.Instance.GetBinaryClosedPositions(serverInfo.Time.AddDays(-1), serverInfo.Time);
              break;

            case HistoryPeriod.W1:
              positions = ApplicationController.Instance.GetBinaryClosedPositions(serverInfo.Time.AddDays(-7), serverInfo.Time);
              break;

            case HistoryPeriod.MN1:
              positions = ApplicationController.Instance.GetBinaryClosedPositions(serverInfo.Time.AddMonths(-1), serverInfo.Time);
              break;
          }
        });

        if (IsLoaded && positions != null)
        {
          // The list is rebuilt rather than merged, so a trade from an earlier load is not listed
          // twice.
          _closedPositions.Clear();

          foreach (BinaryPositionInfo position in positions)
          {
            _closedPositions.Add(new BinaryTradeModel(position, ApplicationController.Instance.GetSymbolInfo(position.Symbol)));
          }

          textblockTotalClosedPositions.Text = _closedPositions.Count.ToString();
          textblockTotalClosedInvestment.Text = _closedPositions.Sum(p => p.Volume).ToString(ApplicationController.Instance.MoneyFormat);
          // Trades with no profit value count as zero in the total.
          textblockTotalClosedProfit.Text = _closedPositions.Sum(p => p.Profit ?? 0).ToString(ApplicationController.Instance.MoneyFormat);
        }
      }
      catch (Exception)
      {
      }
    }
  }
}
