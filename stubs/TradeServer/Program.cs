// Stand-in for the trading server, which cannot be had: starts TradeServerHost and runs until Enter.
using System;
using System.Threading;

namespace TradeServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : "net.tcp://127.0.0.1:8523/TradePlatform";
            int tickPort = args.Length > 1 ? int.Parse(args[1]) : 8524;
            using (var host = new TradeServerHost(address, tickPort))
            {
                host.Open();
                Console.WriteLine("Trading server at {0}, ticks on 127.0.0.1:{1}. Press Enter to stop.", address, tickPort);
                // Without a console (e.g. started in the background) there is no input to wait for.
                if (Console.In.ReadLine() == null)
                    Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
