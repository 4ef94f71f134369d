/*
 * Checks BinaryTradeModel's win-state and profit rules on EURUSD quoted to five digits. Position
 * builds an open position with a 100 stake, paying 80% on a win, 100% back on a draw and 10% on a
 * loss, with 30 seconds to expiry. StateAt feeds a bid, with the ask 0.0002 above it, and reads
 * GetPositionWinState. True means a win, false a loss, and null a draw or no result.
 */
using System;
using System.Linq;
using SelveRo.Launcher.Model;
using TradePlatformAdapter.Objects;
using Xunit;

namespace SelveRo.Tests
{
    // The rules the trade windows show that live in BinaryTradeModel (no WPF type).
    public class WindowRulesTests
    {
        static readonly SymbolInfo EurUsd = new SymbolInfo { Symbol = "EURUSD", Precision = 5 };

        static BinaryTradeModel Position(BinaryPositionType type, double open = 1.1, double min = 0, double max = 0) =>
            new BinaryTradeModel(new BinaryPositionInfo
            {
                Symbol = "EURUSD", PositionType = type, OpenPrice = open, RangePriceMin = min, RangePriceMax = max,
                Volume = 100, ProfitPercent = 80, DrawPercent = 100, LossPercent = 10, TimeBeforeExpiration = TimeSpan.FromSeconds(30)
            }, EurUsd);

        static bool? StateAt(BinaryTradeModel model, double bid)
        {
            model.UpdateCurrentPrice(bid, bid + 0.0002);
            return model.GetPositionWinState();
        }

        [Fact]
        public void WinStateFollowsEachPositionTypeAndUpDownDrawAtTheOpenPrice()
        {
            // 1.10001 and 1.09999 sit one point above and below the 1.1 open, and a bid equal to
            // the open gives null.
            Assert.Equal(new bool?[] { true, false, null }, new[] { StateAt(Position(BinaryPositionType.Up), 1.10001), StateAt(Position(BinaryPositionType.Up), 1.09999), StateAt(Position(BinaryPositionType.Up), 1.1) });
            Assert.Equal(new bool?[] { true, false, null }, new[] { StateAt(Position(BinaryPositionType.Down), 1.09999), StateAt(Position(BinaryPositionType.Down), 1.10001), StateAt(Position(BinaryPositionType.Down), 1.1) });
            // The last quoted digit: 5-9 is Big, 0-4 Small; its parity decides Even and Odd.
            Assert.Equal(new bool?[] { true, false }, new[] { StateAt(Position(BinaryPositionType.Big), 1.23457), StateAt(Position(BinaryPositionType.Big), 1.23454) });
            // 1.23454 ends in 4, so Small wins, while 1.23455 ends in 5 and loses.
            Assert.Equal(new bool?[] { true, false }, new[] { StateAt(Position(BinaryPositionType.Small), 1.23454), StateAt(Position(BinaryPositionType.Small), 1.23455) });
            Assert.Equal(new bool?[] { true, false }, new[] { StateAt(Position(BinaryPositionType.Even), 1.23458), StateAt(Position(BinaryPositionType.Even), 1.23457) });
            Assert.Equal(new bool?[] { true, false }, new[] { StateAt(Position(BinaryPositionType.Odd), 1.23457), StateAt(Position(BinaryPositionType.Odd), 1.23458) });
            // A range wins with the bid on or between its bounds.
            Assert.Equal(new bool?[] { true, true, false }, new[] { StateAt(Position(BinaryPositionType.Range, 1.1, 1.1001, 1.1003), 1.1003), StateAt(Position(BinaryPositionType.Range, 1.1, 1.1001, 1.1003), 1.1002), StateAt(Position(BinaryPositionType.Range, 1.1, 1.1001, 1.1003), 1.10031) });
            // A pending order reports null even though no price was ever fed to it.
            Assert.Null(new BinaryTradeModel(new BinaryPendingOrderInfo { Symbol = "EURUSD", PositionType = BinaryPositionType.Up, PeriodSeconds = 60 }, EurUsd).GetPositionWinState());
        }

        [Fact]
        public void OpenProfitFollowsTheBidAndStopsOnceClosed()
        {
            var model = Position(BinaryPositionType.Up);
            int changes = 0;
            model.PropertyChanged += (s, e) => changes += e.PropertyName == "Profit" ? 1 : 0;
            Assert.Equal(30, model.SecondsToLive);

            // Win pays the profit share, a draw gives DrawPercent back, a loss LossPercent, net of the stake.
            Assert.Equal(new double?[] { 80, 0, -90 }, new[] { 1.10001, 1.1, 1.09999 }.Select(bid => { model.UpdateCurrentPrice(bid, bid); return model.Profit; }));
            // With a stake of 100, a win adds 80, a draw returns 100 for a net of 0, and a loss
            // returns 10 for -90. Each of the three values differs from the one before, hence
            // three Profit notifications.
            Assert.Equal(3, changes);

            // 31 seconds from now passes the 30-second expiry, and SecondsToLive stops at 0 rather
            // than going negative.
            model.UpdateStatus(DateTime.Now.AddSeconds(31));
            Assert.Equal(0, model.SecondsToLive);
            model.UpdateAsClosed(new BinaryPositionInfo { Symbol = "EURUSD", PositionType = BinaryPositionType.Up, OpenPrice = 1.1, ClosePrice = 1.09999, Volume = 100, Profit = -90, CloseTime = DateTime.UtcNow });
            // On an open Up position, bid 1.2 would be a win worth 80. Once the position is
            // closed, Profit stays at the closing -90.
            model.UpdateCurrentPrice(1.2, 1.2);
            Assert.Equal(-90, model.Profit);
        }
    }
}
