using System;
using System.ComponentModel;
using TradePlatformAdapter.Objects;

namespace SelveRo.Launcher.Model
{
    /// <summary>
    /// A row of the trades lists: an opened or closed binary position, or a pending order. An
    /// opened position counts down its seconds and follows the price to its would-be profit.
    /// </summary>
    public class BinaryTradeModel : INotifyPropertyChanged
    {
        BinaryPositionInfo _positionInfo;
        BinaryPendingOrderInfo _pendingOrder;
        SymbolInfo _symbolInfo;
        DateTime _expireTime;
        int _secondsToLive;
        double? _profit;
        double _currentPrice;

        protected BinaryTradeModel()
        {
        }

        public BinaryTradeModel(BinaryPositionInfo positionInfo, SymbolInfo symbolInfo)
        {
            _positionInfo = positionInfo;
            _symbolInfo = symbolInfo;
            _profit = positionInfo.Profit;
            _currentPrice = positionInfo.ClosePrice;
            // The server's remaining time, counted on the local clock.
            _expireTime = DateTime.Now + positionInfo.TimeBeforeExpiration;
            UpdateStatus(DateTime.Now);
        }

        public BinaryTradeModel(BinaryPendingOrderInfo pendingOrder, SymbolInfo symbolInfo)
        {
            _pendingOrder = pendingOrder;
            _symbolInfo = symbolInfo;
            _secondsToLive = pendingOrder.PeriodSeconds;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ulong TradeId { get { return IsPending ? _pendingOrder.MTOrderId : _positionInfo.MTPositionId; } }
        public bool IsPending { get { return _pendingOrder != null; } }
        public BinaryPositionInfo PositionInfo { get { return _positionInfo; } }
        public int SecondsToLive { get { return _secondsToLive; } }
        public virtual SymbolInfo SymbolInfo { get { return _symbolInfo; } }
        public virtual string Symbol { get { return IsPending ? _pendingOrder.Symbol : _positionInfo.Symbol; } }
        public virtual BinaryPositionType PositionType { get { return IsPending ? _pendingOrder.PositionType : _positionInfo.PositionType; } }
        public virtual string TypeText { get { return PositionType.ToString(); } }
        public virtual double Volume { get { return IsPending ? _pendingOrder.Volume : _positionInfo.Volume; } }

        public virtual int PeriodSeconds
        {
            get { return IsPending ? _pendingOrder.PeriodSeconds : (int)(_positionInfo.ExpireTime - _positionInfo.OpenTime).TotalSeconds; }
        }

        /// <summary>
        /// Null for a pending order; the server's figure until a price arrives.
        /// </summary>
        public virtual double? Profit { get { return _profit; } }

        bool IsClosed { get { return _positionInfo.CloseTime != DateTime.MinValue; } }

        /// <summary>
        /// Whether the position wins at the last price: null for a draw (Up/Down at the open
        /// price) and for pending orders. Prices are compared in points.
        /// </summary>
        public bool? GetPositionWinState()
        {
            if (IsPending)
                return null;
            double multiply = Math.Pow(10, _symbolInfo.Precision);
            long price = (long)Math.Round(_currentPrice * multiply), open = (long)Math.Round(_positionInfo.OpenPrice * multiply);
            switch (_positionInfo.PositionType)
            {
                case BinaryPositionType.Up: return price == open ? (bool?)null : price > open;
                case BinaryPositionType.Down: return price == open ? (bool?)null : price < open;
                case BinaryPositionType.Big: return price % 10 >= 5;
                case BinaryPositionType.Small: return price % 10 < 5;
                case BinaryPositionType.Even: return price % 2 == 0;
                case BinaryPositionType.Odd: return price % 2 == 1;
                default: return _currentPrice >= _positionInfo.RangePriceMin && _currentPrice <= _positionInfo.RangePriceMax;
            }
        }

        /// <summary>
        /// Moves an opened position to the bid: a win pays ProfitPercent of the investment, a draw
        /// and a loss give back DrawPercent and LossPercent of it.
        /// </summary>
        public void UpdateCurrentPrice(double bid, double ask)
        {
            if (IsPending || IsClosed)
                return;
            _currentPrice = bid;
            var p = _positionInfo;
            bool? win = GetPositionWinState();
            _profit = win == true ? p.Volume * p.ProfitPercent / 100 : p.Volume * (win == null ? p.DrawPercent : p.LossPercent) / 100 - p.Volume;
            OnPropertyChanged("Profit");
        }

        public void UpdateStatus(DateTime time)
        {
            if (IsPending || IsClosed)
                return;
            _secondsToLive = Math.Max(0, (int)Math.Ceiling((_expireTime - time).TotalSeconds));
            OnPropertyChanged("SecondsToLive");
        }

        public void UpdateAsClosed(BinaryPositionInfo positionInfo)
        {
            _positionInfo = positionInfo;
            _secondsToLive = 0;
            _profit = positionInfo.Profit;
            OnPropertyChanged("SecondsToLive");
            OnPropertyChanged("Profit");
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler propertyChanged = PropertyChanged;
            if (propertyChanged != null)
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
