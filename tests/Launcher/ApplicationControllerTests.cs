/*
 * Runs the launcher's ApplicationController end to end against a TradeServerHost on loopback.
 * ServerFixture opens that server on two free ports, writes a servers.xml naming its service
 * address beside the test binaries, and puts the tick port in the settings. Only after that does
 * it start the singleton controller, once for every class in the "Server" collection. The tests
 * then use the live controller for the tick feed, binary positions, refusals, expirations and
 * partial closes of MAT positions, and the server keeps running until the fixture is disposed.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using SelveRo.Launcher.Controllers;
using SelveRo.Launcher.Properties;
using TradePlatformAdapter.Objects;
using TradeServer;
using Xunit;

namespace SelveRo.Tests
{
    /// <summary>
    /// Starts the stand-in server on free loopback ports and the launcher against it, once.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        readonly TradeServerHost _server;

        public ServerFixture()
        {
            string address = "net.tcp://127.0.0.1:" + FreePort() + "/TradePlatform";
            int tickPort = FreePort();
            _server = new TradeServerHost(address, tickPort);
            _server.Open();
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "servers.xml"),
                "<Servers><Server Name=\"Local\" Address=\"" + address + "\"/></Servers>");
            Settings.Default.TickFeedPort = tickPort;
            // Started off the runner's synchronization context, as the terminal does, so ticks are
            // raised on the feed's thread.
            Task.Run(() => ApplicationController.Instance.Start()).Wait();
        }

        static int FreePort()
        {
            // Port 0 lets the system pick a free port, and the listener is stopped at once so the
            // server can bind the number it reported.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            ApplicationController.Instance.Shutdown();
            _server.Dispose();
        }
    }

    /// <summary>
    /// xUnit builds one ServerFixture for all test classes marked with this collection and disposes
    /// it after the last of them. It does not run those classes in parallel with each other.
    /// </summary>
    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }

    [Collection("Server")]
    public class ApplicationControllerTests
    {
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// The singleton is shared by every test, so any handler added to it must be removed again.
        /// </summary>
        readonly ApplicationController _controller = ApplicationController.Instance;

        [Fact]
        public void FeedTickReachesListenersCacheAndCalculator()
        {
            Assert.Equal(ServerConnectionStatus.Connected, _controller.ConnectionStatus);
            TickEventArgs tick = null;
            double calculatorBid = 0;
            DateTime cacheTime = default(DateTime);
            var received = new ManualResetEventSlim();
            EventHandler<TickEventArgs> handler = (s, e) =>
            {
                // Only the first tick is kept: later ticks arrive on the feed's thread and would
                // otherwise overwrite tick while the assertions below read it.
                if (received.IsSet)
                    return;
                tick = e;
                // These are read inside the handler, so the test checks that the calculator and
                // the cache were already updated when listeners were told of this tick.
                calculatorBid = _controller.ProfitCalculator.GetLastTick(e.Symbol).Bid;
                cacheTime = _controller.TicksCache.MarketTime;
                received.Set();
            };
            _controller.TickReceived += handler;
            try
            {
                Assert.True(received.Wait(Timeout));
            }
            finally
            {
                _controller.TickReceived -= handler;
            }
            Assert.NotNull(_controller.GetSymbolInfo(tick.Symbol));
            Assert.Equal(tick.Bid, calculatorBid);
            Assert.Equal(tick.Time, cacheTime);
        }

        [Fact]
        public void BinaryPositionOpensReadsBackAndCloses()
        {
            var opened = _controller.OpenBinaryPosition("EURUSD", 10, 60, BinaryPositionType.Up);

            BinaryPositionInfo position = _controller.GetBinaryPosition(opened.Id);
            Assert.Equal("EURUSD", position.Symbol);
            Assert.Equal(10, position.Volume);
            // A CloseTime of DateTime.MinValue marks the position as still open.
            Assert.Equal(DateTime.MinValue, position.CloseTime);

            // Closing early is refused until the freeze time has passed.
            Thread.Sleep(TimeSpan.FromSeconds(position.ManualCloseFreezeTime + 0.5));
            _controller.CloseBinaryPosition(opened.Id);
            Assert.NotEqual(DateTime.MinValue, _controller.GetBinaryPosition(opened.Id).CloseTime);
        }

        [Fact]
        public void RefusalArrivesAsFaultWithReadableTextAndTheChannelStaysUsable()
        {
            // The server's refusal reaches the caller as a WCF fault whose detail carries the
            // message.
            var fault = Assert.Throws<FaultException<ServiceFaultInfo>>(() => _controller.OpenBinaryPosition("NOSUCH", 10, 60, BinaryPositionType.Up));

            Assert.Equal("Invalid symbol.", fault.Detail.Message);
            Assert.Equal("Invalid symbol.", _controller.GetLocalizedMessage(fault.Detail.Message));
            // A call after the fault must still succeed on the same controller.
            Assert.NotNull(_controller.GetServerInfo());
        }

        [Fact]
        public void ExpirationsAreBuiltFromTheBinaryExpirations()
        {
            var expected = _controller.GetBinaryExpirations("EURUSD").Select(e => Tuple.Create(e.PeriodSeconds, e.Profit, e.Loss));

            var expirations = _controller.GetExpirations("EURUSD");

            Assert.NotEmpty(expirations);
            // Order counts here: Assert.Equal compares the two sequences element by element.
            Assert.Equal(expected, expirations.Select(e => Tuple.Create(e.Period, e.Profit, e.Loss)));
        }

        [Fact]
        public void MatMasterPartialCloseReducesItAndItsSubPositions()
        {
            // This needs an open MAT position with at least two sub-transactions among the
            // server's data.
            var master = _controller.GetMatOpenedPositions().First(m => m.SubTransactions.Length > 1);
            double half = master.Volume / 2;

            PositionInfo closed = _controller.ClosePosition(master.OrderId, half);

            var after = _controller.GetMatOpenedPositions().Single(m => m.OrderId == master.OrderId);
            Assert.Equal(master.OrderId, closed.Id);
            // The volume is compared to two decimal places, as are the halved sub-volumes below,
            // so rounding in the split does not fail the test.
            Assert.Equal(half, after.Volume, 2);
            Assert.Equal(master.SubTransactions.Select(t => Math.Round(t.Volume / 2, 2)), after.SubTransactions.Select(t => Math.Round(t.Volume, 2)));
        }
    }
}
