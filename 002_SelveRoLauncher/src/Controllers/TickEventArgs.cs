using System;

namespace SelveRo.Launcher.Controllers
{
    public class TickEventArgs : EventArgs
    {
        public TickEventArgs(string symbol, double bid, double ask, DateTime time)
        {
            Symbol = symbol;
            Bid = bid;
            Ask = ask;
            Time = time;
        }

        public string Symbol { get; }
        public double Bid { get; }
        public double Ask { get; }
        public DateTime Time { get; }
    }
}
