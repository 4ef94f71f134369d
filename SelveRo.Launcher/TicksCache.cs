/*
 * Caches recent ticks per symbol while subscribed to the TickReceived event of
 * ApplicationController, which Start attaches and Stop detaches. Each incoming tick updates
 * MarketTime and, on first sight of a symbol, creates its list and hot flag. A tick that repeats
 * the last stored bid and ask is then dropped; any other tick is appended, and the oldest entries
 * are trimmed past MaxCount. GetTicks and GetLastTick read the per-symbol lists that the handler
 * fills.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using SelveRo.Launcher.Controllers;

namespace SelveRo.Launcher
{
    /// <summary>
    /// Keeps up to MaxCount recent ticks per symbol, skipping ticks that repeat the last bid and
    /// ask.
    /// </summary>
    class TicksCache
    {
        // Fields

        int _maxCount;
        /// <summary>
        /// Time of the latest received tick, set even for ticks later skipped as repeats; it holds
        /// the default DateTime until the first tick arrives.
        /// </summary>
        DateTime _marketTime;

        /// <summary>
        /// Per-symbol flag that stays false until the symbol's list first reaches two ticks; a key
        /// is always added to both dictionaries together.
        /// </summary>
        Dictionary<string, bool> _ishot;
        Dictionary<string, List<TickEventArgs>> _cache;

        // Ctors

        public TicksCache()
        {
            _maxCount = 200;
            _ishot = new Dictionary<string, bool>();
            _cache = new Dictionary<string, List<TickEventArgs>>();
        }

        // Properties

        public DateTime MarketTime { get { return _marketTime; } }

        public int MaxCount
        {
            get
            {
                return _maxCount;
            }
            set
            {
                // Zero or negative values are rejected; a lower value takes effect on the next
                // stored tick, which trims the list down to it at once.
                if (value <= 0)
                    throw new ArgumentException();
                _maxCount = value;
            }
        }

        // Public

        public List<TickEventArgs> GetTicks(string symbol)
        {
            if (_cache.ContainsKey(symbol))
            {
                // Returns the cache's own list, so the caller sees ticks that are added and
                // removed later.
                return _cache[symbol];
            }

            return new List<TickEventArgs>();
        }

        public TickEventArgs GetLastTick(string symbol)
        {
            if (_cache.ContainsKey(symbol))
            {
                return _cache[symbol].LastOrDefault();
            }

            return null;
        }

        public void Start()
        {
            ApplicationController.Instance.TickReceived += ApplicationController_TickReceived;
        }

        public void Stop()
        {
            ApplicationController.Instance.TickReceived -= ApplicationController_TickReceived;
        }

        void ApplicationController_TickReceived(object sender, TickEventArgs e)
        {
            _marketTime = e.Time;

            if (!_cache.ContainsKey(e.Symbol))
            {
                _ishot.Add(e.Symbol, false);
                _cache.Add(e.Symbol, new List<TickEventArgs>());
            }

            bool ishot = _ishot[e.Symbol];
            List<TickEventArgs> list = _cache[e.Symbol];

            var lastTick = list.LastOrDefault();
            if (lastTick != null)
            {
                // A tick is skipped only if both the bid and the ask equal the previous tick's.
                if (lastTick.Bid == e.Bid &&
                    lastTick.Ask == e.Ask)
                {
                    return;
                }
            }

            list.Add(e);

            // The first time a symbol's list holds two ticks, it is emptied and the symbol is
            // marked hot, so stored history starts with the third distinct tick: A is stored, B is
            // stored and then both are cleared, and C becomes the first entry.
            if (list.Count > 1 && !ishot)
            {
                _ishot[e.Symbol] = true;
                list.Clear();
            }

            if (list.Count > this.MaxCount)
            {
                // Drops the oldest entries from the front; with MaxCount 200 and 201 entries,
                // RemoveRange(0, 1) removes one.
                list.RemoveRange(0, list.Count - this.MaxCount);
            }
        }

    }
}
