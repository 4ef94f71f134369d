/*
 * Drives the launcher's TradeOperations as the terminal would, and checks each result against the
 * ApplicationController singleton, whose state comes from the server both talk to. The Server
 * collection keeps these tests from running in parallel with other tests that use that server.
 * Tests that log in always log out in finally, so the first account is active again for the next
 * test.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using SelveRo.Launcher.Controllers;
using SelveRo.Launcher.Proxy;
using TradePlatformAdapter.Objects;
using Xunit;

namespace SelveRo.Tests
{
    /// <summary>
    /// The terminal's calls that open no window, through the launcher's ITradeOperations against
    /// the stand-in server.
    /// </summary>
    [Collection("Server")]
    public class TradeOperationsTests
    {
        readonly ApplicationController _controller = ApplicationController.Instance;
        // Created off the runner's synchronization context, as the terminal under Mono creates it.
        readonly TradeOperations _operations = Task.Run(() => new TradeOperations()).Result;

        [Fact]
        public void TerminalTicksReachTheController()
        {
            var time = new DateTime(2001, 2, 3, 4, 5, 6);
            TickEventArgs seen = null;
            // Matching on this exact time filters out ticks raised elsewhere on the shared
            // controller. Because the assertion runs right after the handler is removed,
            // ProcessTicks must raise TickReceived before it returns.
            EventHandler<TickEventArgs> handler = (s, e) => { if (e.Time == time) seen = e; };
            _controller.TickReceived += handler;
            try
            {
                _operations.ProcessTicks(new[] { new TickInfo { Symbol = "EURUSD", Bid = 1.2, Ask = 1.3, Time = time } });
            }
            finally
            {
                _controller.TickReceived -= handler;
            }
            Assert.Equal("EURUSD", seen.Symbol);
            Assert.Equal(1.3, seen.Ask);
        }

        [Fact]
        public void ExpirationsComeFromTheServer()
        {
            var expirations = _operations.GetExpirations("GBPUSD");

            // Each returned Period must equal a server expiration's PeriodSeconds, in the same
            // order.
            Assert.Equal(_controller.GetBinaryExpirations("GBPUSD").Select(e => e.PeriodSeconds), expirations.Select(e => e.Period));
        }

        [Fact]
        public void OpenUpAndDown()
        {
            // The last argument picks the direction, true for Up and false for Down, as read back
            // by position id.
            var up = _operations.OpenBinaryPosition("EURUSD", 5, 300, true);
            var down = _operations.OpenBinaryPosition("EURUSD", 5, 300, false);

            Assert.Equal(BinaryPositionType.Up, _controller.GetBinaryPosition(up.Id).PositionType);
            Assert.Equal(BinaryPositionType.Down, _controller.GetBinaryPosition(down.Id).PositionType);
        }

        [Fact]
        public void MatPositionsComeAsPositionDataOfMastersAndSubAccounts()
        {
            var masters = _controller.GetMatOpenedPositions();

            var positions = _operations.GetMatOpenedPositionsData();

            // Every master contributes one entry plus one per sub-transaction, so two masters with
            // one and two subs give 5 entries.
            Assert.Equal(masters.Sum(m => 1 + m.SubTransactions.Length), positions.Length);
            var sub = masters[0].SubTransactions[0];
            var data = positions.Single(p => p.Login == sub.MTLogin && p.OrderId == sub.OrderId);
            Assert.Equal(sub.Symbol, data.Symbol);
            Assert.Equal(sub.OpenPrice, data.OpenPrice);
            Assert.Equal(sub.Volume, data.Volume);
        }

        [Fact]
        public void AllocationIsTheServersCurrentOne()
        {
            Assert.Equal("Proportional: 100002 60%, 100003 40%", _operations.GetMatCurrentAllocation());
        }

        [Fact]
        public void VerifyLogsInKeepsTheSameAccountAndSwitchesToAnother()
        {
            try
            {
                // Verifying the already logged account must leave it in place. Switching to 100003
                // must change LoggedAccount, and that account has no open MAT positions.
                _operations.VerifyLoggedAccount(100002);
                _operations.VerifyLoggedAccount(100002);
                Assert.Equal(100002UL, _controller.LoggedAccount);

                _operations.VerifyLoggedAccount(100003);
                Assert.Equal(100003UL, _controller.LoggedAccount);
                Assert.Empty(_controller.GetMatOpenedPositions());
            }
            finally
            {
                _operations.Logout();
            }
        }

        [Fact]
        public void LogoutReturnsTheServerToItsFirstAccount()
        {
            _operations.VerifyLoggedAccount(100004);

            _operations.Logout();

            Assert.Equal(0UL, _controller.LoggedAccount);
            // After Logout, LoggedAccount reads 0, yet the open MAT positions of the server's
            // first account are back.
            Assert.NotEmpty(_controller.GetMatOpenedPositions());
        }
    }
}
