/*
 * Carries one price tick in read-only fields set once by the constructor, so the same instance can
 * be posted to the UI thread and handed to every handler unchanged.
 */
using System;

namespace SelveRo.Launcher.Controllers
{
    public class TickEventArgs : EventArgs
    {
        string _symbol;
        double _bid;
        double _ask;
        DateTime _time;

        public TickEventArgs(string symbol, double bid, double ask, DateTime time)
        {
            _symbol = symbol;
            _bid = bid;
            _ask = ask;
            _time = time;
        }

        public string Symbol { get { return _symbol; } }
        public double Bid { get { return _bid; } }
        public double Ask { get { return _ask; } }
        public DateTime Time { get { return _time; } }
    }
}
