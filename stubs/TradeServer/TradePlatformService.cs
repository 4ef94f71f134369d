// Stand-in for the trading server, which cannot be had: the service's state (symbols, payouts,
// accounts and MAT positions from TradeServer.xml, moving prices, positions, orders, portfolios)
// and the calls on it. Times are kept in UTC; closed-position ranges given in server time are
// shifted by TimeZone. Refusals carry the readable text that the data file gives for their key.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Xml.Linq;
using TradePlatformAdapter.Adapters;
using TradePlatformAdapter.Objects;
using TradePlatformAdapter.Objects.MAT;

namespace TradeServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class TradePlatformService : ITradePlatformService
    {
        const int ApiVersion = 2, MaxBars = 1440, TrendBars = 3;

        class Symbol
        {
            public SymbolInfo Info;
            public double Bid, Spread;
            public int Step;
            public bool Closed;
            public BinaryPositionType[] Types;
            public BinaryExpirationInfo[] Expirations;
            public BinaryRangeExpirationInfo[] Ranges;
            public List<QuotationInfo> Bars = new List<QuotationInfo>();
            public double Ask
            {
                get { return Math.Round(Bid + Spread / Info.Multiply, Info.Precision); }
            }
        }

        class Owned<T>
        {
            public ulong Login;
            public T Item;
        }

        readonly object _lock = new object();
        readonly Random _random = new Random();
        readonly Dictionary<string, Symbol> _symbols = new Dictionary<string, Symbol>();
        readonly Dictionary<ulong, double> _balances = new Dictionary<ulong, double>();
        readonly ulong _firstLogin;
        ulong? _current;
        readonly int _timeZone, _freezeTime;
        readonly double _minInvestment, _maxInvestment, _drawPercent, _commissionPercent;
        readonly ManualCloseMode _closeMode;
        readonly string _allocation;
        readonly List<Owned<BinaryPositionInfo>> _positions = new List<Owned<BinaryPositionInfo>>();
        readonly List<Owned<BinaryPendingOrderInfo>> _orders = new List<Owned<BinaryPendingOrderInfo>>();
        readonly List<BinaryPortfolioTradingInfo> _portfolios = new List<BinaryPortfolioTradingInfo>();
        readonly List<MasterTransactionInfo> _mat = new List<MasterTransactionInfo>();
        readonly List<LogItemInfo> _log = new List<LogItemInfo>();
        readonly Dictionary<string, string> _refusals = new Dictionary<string, string>();
        ulong _nextId = 10000;

        public TradePlatformService(XElement data)
        {
            _timeZone = (int)data.Attribute("TimeZone");
            _minInvestment = (double)data.Attribute("MinInvestment");
            _maxInvestment = (double)data.Attribute("MaxInvestment");
            _drawPercent = (double)data.Attribute("DrawPercent");
            _closeMode = (ManualCloseMode)Enum.Parse(typeof(ManualCloseMode), (string)data.Attribute("ManualCloseMode"));
            _freezeTime = (int)data.Attribute("ManualCloseFreezeTime");
            _commissionPercent = (double)data.Attribute("ManualCloseCommissionPercent");
            _allocation = (string)data.Element("Allocation");
            foreach (var e in data.Elements("Refusal"))
                _refusals.Add((string)e.Attribute("Key"), (string)e.Attribute("Text"));
            foreach (var e in data.Elements("Symbol"))
            {
                string name = (string)e.Attribute("Name");
                int precision = (int)e.Attribute("Precision");
                var s = new Symbol
                {
                    Info = new SymbolInfo
                    {
                        Symbol = name, Description = (string)e.Attribute("Description"), Precision = precision,
                        Multiply = Math.Pow(10, precision), PointSize = Math.Pow(10, -precision),
                        ContractSize = (double)e.Attribute("ContractSize"),
                        ProfitCalculationMode = (ProfitCalculationMode)Enum.Parse(typeof(ProfitCalculationMode), (string)e.Attribute("Mode")),
                        LimitStopLevel = (int)e.Attribute("LimitStopLevel"), PendingOrdersEnabled = (bool)e.Attribute("PendingOrders")
                    },
                    Bid = (double)e.Attribute("Bid"), Spread = (double)e.Attribute("Spread"), Step = (int)e.Attribute("Step"),
                    Closed = (bool?)e.Attribute("Closed") ?? false,
                    Types = ((string)e.Attribute("Types")).Split(' ').Select(t => (BinaryPositionType)Enum.Parse(typeof(BinaryPositionType), t)).ToArray(),
                    Expirations = e.Elements("Expiration").Select(x => new BinaryExpirationInfo
                    {
                        Symbol = name, PeriodSeconds = (int)x.Attribute("Period"), Profit = (int)x.Attribute("Profit"), Loss = (int)x.Attribute("Loss")
                    }).ToArray(),
                    Ranges = e.Elements("Range").Select(x => new BinaryRangeExpirationInfo
                    {
                        Symbol = name, PeriodSeconds = (int)x.Attribute("Period"), RangeMin = (int)x.Attribute("Min"), RangeMax = (int)x.Attribute("Max"),
                        RangeOffset = (int)x.Attribute("Offset"), PayoutRangeMin = (int)x.Attribute("PayoutMin"), PayoutRangeMax = (int)x.Attribute("PayoutMax")
                    }).ToArray()
                };
                // A symbol with range expirations offers the Range game.
                if (s.Ranges.Length > 0)
                    s.Types = s.Types.Union(new[] { BinaryPositionType.Range }).ToArray();
                _symbols.Add(name, s);
                SeedHistory(s);
            }
            foreach (var e in data.Elements("Account"))
                _balances.Add((ulong)e.Attribute("Login"), (double)e.Attribute("Balance"));
            _firstLogin = _balances.Keys.First();
            foreach (var e in data.Elements("MatPosition"))
            {
                var m = new MasterTransactionInfo();
                ReadTransaction(m, e, e);
                m.SubTransactions = e.Elements("Sub").Select(x => ReadTransaction(new TransactionInfoEx(), x, e)).ToArray();
                _mat.Add(m);
            }
        }

        static TransactionInfoEx ReadTransaction(TransactionInfoEx t, XElement e, XElement master)
        {
            t.OrderId = (ulong)e.Attribute("Order");
            t.MTLogin = (ulong)e.Attribute("Login");
            t.Volume = (double)e.Attribute("Volume");
            t.Symbol = (string)master.Attribute("Symbol");
            t.Command = (TradeCommand)Enum.Parse(typeof(TradeCommand), (string)master.Attribute("Command"));
            t.OpenPrice = (double)master.Attribute("OpenPrice");
            t.StopLoss = (double?)master.Attribute("StopLoss") ?? 0;
            t.TakeProfit = (double?)master.Attribute("TakeProfit") ?? 0;
            t.Comment = (string)master.Attribute("Comment");
            return t;
        }

        /// <summary>
        /// Walks back an hour from the start price in 5-second steps, so a fresh server has bars.
        /// </summary>
        void SeedHistory(Symbol s)
        {
            const int points = 720;
            var prices = new double[points];
            double price = s.Bid;
            for (int i = 0; i < points; i++)
            {
                prices[i] = price;
                price = Math.Round(price - _random.Next(-4 * s.Step, 4 * s.Step + 1) / s.Info.Multiply, s.Info.Precision);
            }
            var now = DateTime.UtcNow;
            for (int i = points - 1; i >= 0; i--)
                Record(s, now.AddSeconds(-5 * i), prices[i]);
        }

        static void Record(Symbol s, DateTime time, double price)
        {
            var minute = new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, 0, DateTimeKind.Utc);
            var bar = s.Bars.LastOrDefault();
            if (bar != null && bar.Time == minute)
            {
                bar.High = Math.Max(bar.High, price);
                bar.Low = Math.Min(bar.Low, price);
                bar.Close = price;
                return;
            }
            s.Bars.Add(new QuotationInfo { Time = minute, Open = price, High = price, Low = price, Close = price });
            if (s.Bars.Count > MaxBars)
                s.Bars.RemoveAt(0);
        }

        /// <summary>
        /// Moves the prices of open markets, records them and settles expired positions. Returns
        /// the tick feed lines of the prices that moved.
        /// </summary>
        public string Step()
        {
            var lines = new StringBuilder();
            lock (_lock)
            {
                var now = DateTime.UtcNow;
                foreach (var s in _symbols.Values.Where(x => !x.Closed))
                {
                    int move = _random.Next(-s.Step, s.Step + 1);
                    if (move == 0)
                        continue;
                    s.Bid = Math.Round(s.Bid + move / s.Info.Multiply, s.Info.Precision);
                    Record(s, now, s.Bid);
                    string format = "F" + s.Info.Precision;
                    lines.Append(s.Info.Symbol).Append(' ').Append(s.Bid.ToString(format, CultureInfo.InvariantCulture))
                        .Append(' ').Append(s.Ask.ToString(format, CultureInfo.InvariantCulture)).Append('\n');
                }
                foreach (var p in _positions.Where(x => x.Item.CloseTime == DateTime.MinValue && x.Item.ExpireTime <= now))
                {
                    var b = p.Item;
                    bool? win = Wins(b);
                    Settle(p, win == true ? b.Volume * b.ProfitPercent / 100
                        : (win == null ? b.Volume * b.DrawPercent / 100 : b.Volume * b.LossPercent / 100) - b.Volume);
                }
            }
            return lines.ToString();
        }

        /// <summary>
        /// Whether the position wins at the current price; null is a draw (Up/Down only). Big/Small
        /// look at the last digit (5-9 is big), Even/Odd at the price in points.
        /// </summary>
        bool? Wins(BinaryPositionInfo p)
        {
            var s = _symbols[p.Symbol];
            long price = Points(s, s.Bid), open = Points(s, p.OpenPrice);
            switch (p.PositionType)
            {
                case BinaryPositionType.Up: return price == open ? (bool?)null : price > open;
                case BinaryPositionType.Down: return price == open ? (bool?)null : price < open;
                case BinaryPositionType.Big: return price % 10 >= 5;
                case BinaryPositionType.Small: return price % 10 < 5;
                case BinaryPositionType.Even: return price % 2 == 0;
                case BinaryPositionType.Odd: return price % 2 == 1;
                default: return price >= Points(s, p.RangePriceMin) && price <= Points(s, p.RangePriceMax);
            }
        }

        static long Points(Symbol s, double price)
        {
            return (long)Math.Round(price * s.Info.Multiply);
        }

        void Settle(Owned<BinaryPositionInfo> p, double profit)
        {
            var b = p.Item;
            b.ClosePrice = _symbols[b.Symbol].Bid;
            b.CloseTime = DateTime.UtcNow;
            b.TimeBeforeExpiration = TimeSpan.Zero;
            b.Profit = Math.Round(profit, 2);
            _balances[p.Login] += b.Volume + b.Profit;
        }

        FaultException<ServiceFaultInfo> Fault(string key)
        {
            string text = _refusals[key];
            return new FaultException<ServiceFaultInfo>(new ServiceFaultInfo { Message = text }, text);
        }

        ulong Current
        {
            get { return _current ?? _firstLogin; }
        }

        DateTime Utc(DateTime serverTime)
        {
            return DateTime.SpecifyKind(serverTime.AddHours(-_timeZone), DateTimeKind.Utc);
        }

        Symbol Find(string symbol)
        {
            Symbol s;
            if (symbol == null || !_symbols.TryGetValue(symbol, out s))
                throw Fault("MSG_InvalidSymbol");
            return s;
        }

        Symbol Tradable(string symbol)
        {
            var s = Find(symbol);
            if (s.Closed)
                throw Fault("MSG_MarketClosed");
            return s;
        }

        void CheckInvestment(double investment)
        {
            if (!(investment >= _minInvestment && investment <= _maxInvestment))
                throw Fault("MSG_WrongValueOfInvestment");
            if (investment > _balances[Current])
                throw Fault("MSG_NotEnoughMoney");
        }

        void CheckType(Symbol s, BinaryPositionType type)
        {
            if (!s.Types.Contains(type))
                throw Fault("MSG_OptionNotAvailable");
        }

        BinaryExpirationInfo Expiration(Symbol s, int periodSeconds)
        {
            var e = s.Expirations.FirstOrDefault(x => x.PeriodSeconds == periodSeconds);
            if (e == null)
                throw Fault("MSG_WrongValueOfExpiration");
            return e;
        }

        BinaryPositionInfo Open(Symbol s, double investment, int periodSeconds, BinaryPositionType type, int profitPercent, int lossPercent, double min, double max)
        {
            CheckInvestment(investment);
            var now = DateTime.UtcNow;
            var p = new BinaryPositionInfo
            {
                MTPositionId = _nextId++, Symbol = s.Info.Symbol, PositionType = type, Volume = investment, OpenPrice = s.Bid,
                OpenTime = now, ExpireTime = now.AddSeconds(periodSeconds), TimeBeforeExpiration = TimeSpan.FromSeconds(periodSeconds),
                ProfitPercent = profitPercent, LossPercent = lossPercent, DrawPercent = _drawPercent, RangePriceMin = min, RangePriceMax = max,
                ManualCloseMode = _closeMode, ManualCloseFreezeTime = _freezeTime, ManualCloseCommissionPercent = _commissionPercent
            };
            _balances[Current] -= investment;
            _positions.Add(new Owned<BinaryPositionInfo> { Login = Current, Item = p });
            return p;
        }

        IEnumerable<T> Mine<T>(List<Owned<T>> list)
        {
            return list.Where(x => x.Login == Current).Select(x => x.Item);
        }

        public void Login(ulong login)
        {
            lock (_lock)
            {
                if (!_balances.ContainsKey(login))
                    throw Fault("MSG_InvalidLoginOrPassword");
                _current = login;
            }
        }

        public void Logout(ulong login)
        {
            lock (_lock)
            {
                if (!_balances.ContainsKey(login))
                    throw Fault("MSG_InvalidLoginOrPassword");
                if (_current == login)
                    _current = null;
            }
        }

        public int GetApiVersion()
        {
            return ApiVersion;
        }

        public ServerInfo GetServerInfo()
        {
            return new ServerInfo { Time = DateTime.SpecifyKind(DateTime.UtcNow.AddHours(_timeZone), DateTimeKind.Unspecified), TimeZone = _timeZone };
        }

        public SymbolInfo[] GetSymbols()
        {
            lock (_lock)
                return _symbols.Values.Select(s => s.Info).ToArray();
        }

        public SymbolInfo[] GetBinarySymbols()
        {
            lock (_lock)
                return _symbols.Values.Where(s => s.Expirations.Length + s.Ranges.Length > 0).Select(s => s.Info).ToArray();
        }

        public BinaryExpirationInfo[] GetBinaryExpirations(string symbol)
        {
            lock (_lock)
                return Find(symbol).Expirations;
        }

        public BinaryRangeExpirationInfo[] GetBinaryRangeExpirations(string symbol)
        {
            lock (_lock)
                return Find(symbol).Ranges;
        }

        public BinaryExpirationInfo[] GetAllBinaryOptionsExpirations()
        {
            lock (_lock)
                return _symbols.Values.SelectMany(s => s.Expirations).ToArray();
        }

        public BinaryPositionType[] GetBinaryPositionTypes(string symbol)
        {
            lock (_lock)
                return Find(symbol).Types;
        }

        public BinaryPositionInfo OpenBinaryPosition(string symbol, double investment, int periodSeconds, BinaryPositionType positionType)
        {
            lock (_lock)
            {
                var s = Tradable(symbol);
                CheckType(s, positionType);
                var e = Expiration(s, periodSeconds);
                return Open(s, investment, periodSeconds, positionType, e.Profit, e.Loss, 0, 0);
            }
        }

        /// <summary>
        /// The range must lie wholly above or below the current price, at least RangeOffset points
        /// away; the payout falls linearly from PayoutRangeMin at RangeMin to PayoutRangeMax at
        /// RangeMax.
        /// </summary>
        public BinaryPositionInfo OpenBinaryRangePosition(string symbol, double investment, int periodSeconds, double priceMin, double priceMax)
        {
            lock (_lock)
            {
                var s = Tradable(symbol);
                var e = s.Ranges.FirstOrDefault(x => x.PeriodSeconds == periodSeconds);
                if (e == null)
                    throw Fault("MSG_WrongValueOfExpiration");
                long min = Points(s, priceMin), max = Points(s, priceMax), price = Points(s, s.Bid), range = max - min;
                if (min <= 0)
                    throw Fault("MSG_WrongMinimumPrice");
                if (max <= min)
                    throw Fault("MSG_WrongMaximumPrice");
                if (range < e.RangeMin)
                    throw Fault("MSG_WrongMinimumRange");
                if (range > e.RangeMax)
                    throw Fault("MSG_WrongMaximumRange");
                if ((min >= price ? min - price : price - max) < e.RangeOffset)
                    throw Fault("MSG_WrongRangeOffset");
                int payout = e.RangeMax == e.RangeMin ? e.PayoutRangeMin
                    : (int)Math.Round(e.PayoutRangeMin - (double)(e.PayoutRangeMin - e.PayoutRangeMax) / (e.RangeMax - e.RangeMin) * (range - e.RangeMin));
                return Open(s, investment, periodSeconds, BinaryPositionType.Range, payout, 0, min / s.Info.Multiply, max / s.Info.Multiply);
            }
        }

        public BinaryPendingOrderInfo CreateBinaryPendingOrder(string symbol, double investment, double price, int periodSeconds, BinaryPositionType positionType)
        {
            lock (_lock)
            {
                var s = Tradable(symbol);
                if (!s.Info.PendingOrdersEnabled)
                    throw Fault("MSG_OptionNotAvailable");
                CheckType(s, positionType);
                Expiration(s, periodSeconds);
                CheckInvestment(investment);
                if (!(price > 0))
                    throw Fault("MSG_WrongExecutionPrice");
                if (Math.Abs(Points(s, price) - Points(s, s.Bid)) < s.Info.LimitStopLevel)
                    throw Fault("MSG_ExecutionPriceLimitLevel");
                var o = new BinaryPendingOrderInfo
                {
                    MTOrderId = _nextId++, Symbol = s.Info.Symbol, PositionType = positionType, Volume = investment,
                    Price = Math.Round(price, s.Info.Precision), PeriodSeconds = periodSeconds
                };
                _orders.Add(new Owned<BinaryPendingOrderInfo> { Login = Current, Item = o });
                return o;
            }
        }

        public void DeleteBinaryPendingOrder(ulong mtOrderId)
        {
            lock (_lock)
            {
                if (_orders.RemoveAll(o => o.Login == Current && o.Item.MTOrderId == mtOrderId) == 0)
                    throw Fault("MSG_NoDataAvailable");
            }
        }

        /// <summary>
        /// Null when the account has no binary position with that id (MAT orders are asked too).
        /// </summary>
        public BinaryPositionInfo GetBinaryPosition(ulong mtPositionId)
        {
            lock (_lock)
                return Opened(Mine(_positions).Where(p => p.MTPositionId == mtPositionId)).FirstOrDefault();
        }

        BinaryPositionInfo[] Opened(IEnumerable<BinaryPositionInfo> positions)
        {
            var now = DateTime.UtcNow;
            var result = positions.ToArray();
            foreach (var p in result.Where(p => p.CloseTime == DateTime.MinValue))
            {
                p.ClosePrice = _symbols[p.Symbol].Bid;
                p.TimeBeforeExpiration = p.ExpireTime > now ? p.ExpireTime - now : TimeSpan.Zero;
            }
            return result;
        }

        /// <summary>
        /// Closes before expiry by the position's ManualCloseMode, refused in the first and last
        /// ManualCloseFreezeTime seconds. FixedCommission loses the commission; DynamicCommission
        /// pays the profit share of the elapsed time less the commission when winning, and costs
        /// the elapsed share of the stake at risk plus the commission otherwise. A position
        /// already closed is returned as it is.
        /// </summary>
        public BinaryPositionInfo CloseBinaryPosition(ulong mtPositionId)
        {
            lock (_lock)
            {
                var owned = _positions.FirstOrDefault(x => x.Login == Current && x.Item.MTPositionId == mtPositionId);
                if (owned == null)
                    throw Fault("MSG_NoDataAvailable");
                var p = owned.Item;
                if (p.CloseTime != DateTime.MinValue)
                    return p;
                var now = DateTime.UtcNow;
                if (p.ManualCloseMode == ManualCloseMode.Disabled
                    || (now - p.OpenTime).TotalSeconds < p.ManualCloseFreezeTime || (p.ExpireTime - now).TotalSeconds < p.ManualCloseFreezeTime)
                    throw Fault("MSG_OptionNotAvailable");
                double commission = p.Volume * p.ManualCloseCommissionPercent / 100, profit = -commission;
                if (p.ManualCloseMode == ManualCloseMode.DynamicCommission)
                {
                    double elapsed = (now - p.OpenTime).TotalMilliseconds / (p.ExpireTime - p.OpenTime).TotalMilliseconds;
                    double atRisk = p.Volume - p.Volume * p.LossPercent / 100;
                    bool winning = Wins(p) == true;
                    profit = winning ? p.Volume * p.ProfitPercent / 100 * elapsed - commission : -(atRisk * elapsed + commission);
                    if (winning ? profit < 0 : -profit > atRisk)
                        throw Fault("MSG_OptionNotAvailable");
                }
                Settle(owned, profit);
                return p;
            }
        }

        public BinaryPositionInfo[] GetBinaryOpenedPositions()
        {
            lock (_lock)
                return Opened(Mine(_positions).Where(p => p.CloseTime == DateTime.MinValue));
        }

        public BinaryPendingOrderInfo[] GetBinaryOpenedPendingOrders()
        {
            lock (_lock)
                return Mine(_orders).ToArray();
        }

        public BinaryPositionInfo[] GetBinaryClosedPositions(DateTime from, DateTime to)
        {
            lock (_lock)
                return Mine(_positions).Where(p => p.CloseTime != DateTime.MinValue && p.CloseTime >= Utc(from) && p.CloseTime <= Utc(to)).ToArray();
        }

        public QuotationInfo[] GetQuotationHistory(string symbol, QuotationPeriod period, int count)
        {
            lock (_lock)
            {
                // The chart asks for symbols the server does not serve and expects no bars for them.
                Symbol s;
                if (symbol == null || !_symbols.TryGetValue(symbol, out s))
                    return null;
                var bars = s.Bars;
                return bars.Skip(Math.Max(0, bars.Count - count))
                    .Select(b => new QuotationInfo { Time = b.Time, Open = b.Open, High = b.High, Low = b.Low, Close = b.Close }).ToArray();
            }
        }

        /// <summary>
        /// One signal per symbol: the latest finished bar that ends TrendBars closes rising or
        /// falling in a row; TimeAgo counts from that bar's end.
        /// </summary>
        public AutochartistAnalyticsInfo[] GetAllAutochartistAnalytics()
        {
            lock (_lock)
            {
                var now = DateTime.UtcNow;
                var result = new List<AutochartistAnalyticsInfo>();
                foreach (var s in _symbols.Values)
                {
                    var b = s.Bars;
                    for (int i = b.Count - 2; i >= TrendBars; i--)
                    {
                        int sign = Math.Sign(b[i].Close - b[i - 1].Close);
                        bool trend = sign != 0;
                        for (int k = 1; k < TrendBars && trend; k++)
                            trend = Math.Sign(b[i - k].Close - b[i - k - 1].Close) == sign;
                        if (trend)
                        {
                            result.Add(new AutochartistAnalyticsInfo { Symbol = s.Info.Symbol, TimeAgo = (int)(now - b[i].Time.AddMinutes(1)).TotalSeconds });
                            break;
                        }
                    }
                }
                return result.ToArray();
            }
        }

        void CheckPortfolio(string name, int periodSeconds, BinaryPortfolioTradingItem[] items)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw Fault("MSG_EnterTheName");
            if (items == null || items.Length == 0 || items.Any(i => !(i.Investment >= _minInvestment && i.Investment <= _maxInvestment)
                || i.Symbol == null || !_symbols.ContainsKey(i.Symbol) || !_symbols[i.Symbol].Types.Contains(i.PositionType)
                || !_symbols[i.Symbol].Expirations.Any(e => e.PeriodSeconds == periodSeconds)))
                throw Fault("MSG_InvalidPortfolioPositions");
        }

        public BinaryPortfolioTradingInfo AddBinaryPortfolioTrading(string name, int periodSeconds, BinaryPortfolioTradingItem[] items)
        {
            lock (_lock)
            {
                CheckPortfolio(name, periodSeconds, items);
                var p = new BinaryPortfolioTradingInfo { Id = _nextId++, AccountId = Current, Name = name, PeriodSeconds = periodSeconds, Items = items };
                _portfolios.Add(p);
                return p;
            }
        }

        public void UpdateBinaryPortfolioTrading(BinaryPortfolioTradingInfo portfolioTrading)
        {
            lock (_lock)
            {
                int i = _portfolios.FindIndex(p => p.Id == portfolioTrading.Id && p.AccountId == Current);
                if (i < 0)
                    throw Fault("MSG_InvalidPortfolioPositions");
                CheckPortfolio(portfolioTrading.Name, portfolioTrading.PeriodSeconds, portfolioTrading.Items);
                portfolioTrading.AccountId = Current;
                _portfolios[i] = portfolioTrading;
            }
        }

        public string GetMatCurrentAllocation()
        {
            return _allocation;
        }

        public MasterTransactionInfo[] GetMatOpenedPositions()
        {
            lock (_lock)
            {
                var result = _mat.Where(m => m.MTLogin == Current).ToArray();
                foreach (var m in result)
                {
                    Price(m);
                    foreach (var t in m.SubTransactions)
                        Price(t);
                }
                // The master account's open binary positions stand among its MAT positions.
                if (Current == _firstLogin)
                {
                    result = result.Concat(GetBinaryOpenedPositions().Select(p => new MasterTransactionInfo
                    {
                        OrderId = p.MTPositionId, MTLogin = _firstLogin, Symbol = p.Symbol, Command = p.PositionType == BinaryPositionType.Down ? TradeCommand.Sell : TradeCommand.Buy,
                        Volume = p.Volume, OpenPrice = p.OpenPrice, ClosePrice = p.ClosePrice, Profit = p.Profit, SubTransactions = new TransactionInfoEx[0]
                    })).ToArray();
                }
                return result;
            }
        }

        void Price(TransactionInfoEx t)
        {
            var s = _symbols[t.Symbol];
            t.ClosePrice = t.Command == TradeCommand.Buy ? s.Bid : s.Ask;
            t.Profit = Profit(t, t.Volume);
        }

        /// <summary>
        /// Forex profit is converted from the quote currency to USD by the quote's USD rate.
        /// </summary>
        double Profit(TransactionInfoEx t, double volume)
        {
            var s = _symbols[t.Symbol];
            double profit = (t.ClosePrice - t.OpenPrice) * s.Info.ContractSize * volume * (t.Command == TradeCommand.Sell ? -1 : 1);
            if (s.Info.ProfitCalculationMode == ProfitCalculationMode.Forex && !t.Symbol.EndsWith("USD"))
            {
                string quote = t.Symbol.Substring(3, 3);
                Symbol rate;
                profit *= _symbols.TryGetValue(quote + "USD", out rate) ? rate.Bid : _symbols.TryGetValue("USD" + quote, out rate) ? 1 / rate.Bid : 0;
            }
            return Math.Round(profit, 2);
        }

        /// <summary>
        /// Closes part of a position at the current price, books the profit on its login and
        /// writes the activity log.
        /// </summary>
        PositionInfo Reduce(TransactionInfoEx t, double volume)
        {
            if (!(volume > 0 && volume <= t.Volume + 1e-9))
                throw Fault("MSG_InvalidVolume");
            Price(t);
            double profit = Profit(t, volume);
            t.Volume = Math.Round(t.Volume - volume, 2);
            t.Profit = Profit(t, t.Volume);
            _balances[t.MTLogin] += profit;
            _log.Add(new LogItemInfo
            {
                Id = _log.Count + 1, Time = DateTime.UtcNow,
                Message = string.Format(CultureInfo.InvariantCulture, "#{0} ({1}): closed {2:0.00} {3} {4} at {5}, profit {6:0.00}",
                    t.OrderId, t.MTLogin, volume, t.Command, t.Symbol, t.ClosePrice, profit)
            });
            return new PositionInfo { Id = t.OrderId, ClosePrice = t.ClosePrice, Profit = profit };
        }

        /// <summary>
        /// Closing a master closes the same share of each of its sub-positions.
        /// </summary>
        public PositionInfo ClosePosition(ulong orderId, double volume)
        {
            lock (_lock)
            {
                var m = _mat.FirstOrDefault(x => x.MTLogin == Current && x.OrderId == orderId);
                if (m == null)
                    throw Fault("MSG_NoDataAvailable");
                double share = volume / m.Volume;
                var result = Reduce(m, volume);
                foreach (var t in m.SubTransactions)
                {
                    double part = Math.Round(t.Volume * share, 2);
                    if (part > 0)
                        Reduce(t, Math.Min(part, t.Volume));
                }
                m.SubTransactions = m.SubTransactions.Where(t => t.Volume > 0).ToArray();
                if (m.Volume <= 0)
                    _mat.Remove(m);
                return result;
            }
        }

        public PositionInfo CloseMatSubPosition(ulong login, ulong orderId, double volume)
        {
            lock (_lock)
            {
                var m = _mat.FirstOrDefault(x => x.MTLogin == Current && x.SubTransactions.Any(t => t.MTLogin == login && t.OrderId == orderId));
                if (m == null)
                    throw Fault("MSG_NoDataAvailable");
                var result = Reduce(m.SubTransactions.First(t => t.MTLogin == login && t.OrderId == orderId), volume);
                m.SubTransactions = m.SubTransactions.Where(t => t.Volume > 0).ToArray();
                return result;
            }
        }

        public LogItemInfo[] GetMatActivityLog(DateTime from, DateTime to)
        {
            lock (_lock)
                return _log.Where(l => l.Time >= from && l.Time < to).ToArray();
        }
    }
}
