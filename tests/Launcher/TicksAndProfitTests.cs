/*
 * Exercises the tick path. TicksFeederClient connects to a local TcpListener, parses
 * newline-separated "symbol bid ask" text into Tick events, and must stay silent once stopped.
 * TicksCache collects ticks passing through the shared ApplicationController. ProfitCalculator
 * converts a position's profit with rates it learns from Tick. Listeners bind port 0 so the system
 * picks a free port, and each test stops what it started in finally.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SelveRo.Launcher;
using SelveRo.Launcher.Controllers;
using SelveRo.Launcher.Model;
using TradePlatformAdapter.Objects;
using TradePlatformAdapter.Objects.MAT;
using Xunit;

namespace SelveRo.Tests
{
    public class TicksAndProfitTests
    {
        [Fact]
        public void FeedJoinsLinesSplitBetweenReadsAndDropsMalformedOnes()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var feeder = new TicksFeederClient();
            var ticks = new List<TickEventArgs>();
            var first = new ManualResetEventSlim();
            var last = new ManualResetEventSlim();
            // The END line sets the second event and every other tick sets the first, so the test
            // can wait for each batch on its own.
            feeder.Tick += (s, e) =>
            {
                ticks.Add(e);
                (e.Symbol == "END" ? last : first).Set();
            };
            try
            {
                feeder.Start("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
                using (var client = listener.AcceptTcpClient())
                {
                    var stream = client.GetStream();
                    // The byte count is text.Length, which is correct only because ASCII encodes
                    // one byte per character.
                    Action<string> send = text => stream.Write(Encoding.ASCII.GetBytes(text), 0, text.Length);
                    send("EURUSD 1.1 1.2\nGBP");
                    // Waiting for EURUSD before sending the rest keeps "GBP" and "USD 1.3 1.4" in
                    // separate writes, so the feeder must hold the partial line until its newline
                    // arrives.
                    Assert.True(first.Wait(TimeSpan.FromSeconds(10)));
                    // "bad line" has two fields and "X 1 y" has a non-numeric price, so neither
                    // may raise a tick. The split line must join into GBPUSD with bid 1.3 and ask
                    // 1.4.
                    send("USD 1.3 1.4\nbad line\nX 1 y\nEND 1 2\n");
                    Assert.True(last.Wait(TimeSpan.FromSeconds(10)));
                }
            }
            finally
            {
                feeder.Stop();
                listener.Stop();
            }
            Assert.Equal(new[] { "EURUSD", "GBPUSD", "END" }, ticks.ConvertAll(t => t.Symbol));
            Assert.Equal(1.4, ticks[1].Ask);
        }

        [Fact]
        public void FeedStoppedWhileConnectingRaisesNoTicks()
        {
            // With its accept queue full, the listener leaves further connection attempts pending.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start(1);
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var clients = new List<TcpClient>();
            for (int i = 0; i < 3; i++)
            {
                clients.Add(new TcpClient());
                clients[i].BeginConnect("127.0.0.1", port, null, null);
            }
            // The pause lets the three connects fill the queue before the feeder starts its own.
            Thread.Sleep(200);
            var feeder = new TicksFeederClient();
            int ticks = 0;
            feeder.Tick += (s, e) => Interlocked.Increment(ref ticks);
            feeder.Start("127.0.0.1", port);
            Thread.Sleep(200);
            feeder.Stop();
            try
            {
                var deadline = DateTime.Now.AddSeconds(5);
                // For five seconds, every connection the listener now accepts, possibly the
                // feeder's late one, is sent a valid tick. 15 is the byte length of "EURUSD 1.1
                // 1.2\n".
                while (DateTime.Now < deadline)
                {
                    if (listener.Pending())
                        clients.Add(listener.AcceptTcpClient());
                    foreach (var client in clients.FindAll(c => c.Connected))
                        client.GetStream().Write(Encoding.ASCII.GetBytes("EURUSD 1.1 1.2\n"), 0, 15);
                    Thread.Sleep(100);
                }
            }
            finally
            {
                clients.ForEach(c => c.Close());
                listener.Stop();
            }
            Assert.Equal(0, ticks);
        }

        [Fact]
        public void CacheKeepsTicksWhereOnlyOneSideMoved()
        {
            var cache = new TicksCache();
            cache.Start();
            try
            {
                var controller = ApplicationController.Instance;
                // These ticks reach the cache only through the shared controller, so they must be
                // sent between Start and Stop. The CACHE symbol keeps other tests' ticks apart.
                // The fourth tick moves only the ask and the fifth only the bid, so both are kept.
                // The sixth repeats the fifth and adds no entry.
                controller.OnTick("CACHE", 1.0, 1.1, DateTime.Now);
                controller.OnTick("CACHE", 1.1, 1.2, DateTime.Now);
                controller.OnTick("CACHE", 1.2, 1.3, DateTime.Now);
                controller.OnTick("CACHE", 1.2, 1.4, DateTime.Now);
                controller.OnTick("CACHE", 1.3, 1.4, DateTime.Now);
                controller.OnTick("CACHE", 1.3, 1.4, DateTime.Now);
            }
            finally
            {
                cache.Stop();
            }
            Assert.Equal(new[] { 1.3, 1.4, 1.4 }, cache.GetTicks("CACHE").ConvertAll(t => t.Ask));
        }

        /// <summary>
        /// Buying one lot of 100000 from 0.85 to 0.851 earns 100 GBP, which GBPUSD 1.25 multiplies
        /// to 125. EURJPY gains 50000 JPY, which USDJPY 125 divides to 400 because JPY is that
        /// pair's second currency. EURCHF has no CHF rate among the known symbols, so the result is
        /// 0.
        /// </summary>
        [Theory]
        [InlineData("EURGBP", 0.85, 0.851, "GBPUSD", 1.25, 125)]
        [InlineData("EURJPY", 160.0, 160.5, "USDJPY", 125.0, 400)]
        [InlineData("EURCHF", 0.95, 0.951, "GBPUSD", 1.25, 0)]
        public void ProfitIsConvertedByTheDirectOrInversePairOrZeroWithout(string symbol, double open, double current, string rateSymbol, double rate, double expected)
        {
            var calculator = new ProfitCalculator();
            calculator.InitializeSymbols(new[]
            {
                new SymbolInfo { Symbol = symbol, ContractSize = 100000, ProfitCalculationMode = ProfitCalculationMode.Forex },
                new SymbolInfo { Symbol = rateSymbol, ContractSize = 100000, ProfitCalculationMode = ProfitCalculationMode.Forex }
            });
            calculator.Tick(rateSymbol, rate, rate, DateTime.Now);
            var position = new MatPositionModel(new MasterTransactionInfo { Symbol = symbol, Command = TradeCommand.Buy, Volume = 1, OpenPrice = open, ClosePrice = current }, false);

            Assert.Equal(expected, calculator.Calculate(position), 6);
        }
    }
}
