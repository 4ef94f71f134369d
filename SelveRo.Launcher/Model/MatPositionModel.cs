/*
 * Wraps a server transaction for display. Order, login, symbol, command, type, volume and open
 * price are read from the transaction on every access. Current price and profit are copied at
 * construction and afterwards change only through the two Update methods.
 */
using TradePlatformAdapter.Objects;
using TradePlatformAdapter.Objects.MAT;

namespace SelveRo.Launcher.Model
{
    /// <summary>
    /// A row of the MAT positions list: a master position or one of its sub-positions, with the
    /// price and profit that ticks move.
    /// </summary>
    class MatPositionModel
    {
        TransactionInfoEx _transaction;
        bool _isBinaryPosition;

        /// <summary>
        /// A master row passes the master as its own transaction; MasterTransactionInfo is usable
        /// as a TransactionInfoEx.
        /// </summary>
        public MatPositionModel(MasterTransactionInfo master, bool isBinaryPosition)
            : this(master, master, isBinaryPosition)
        {
        }

        public MatPositionModel(TransactionInfoEx transaction, MasterTransactionInfo master, bool isBinaryPosition)
        {
            _transaction = transaction;
            _isBinaryPosition = isBinaryPosition;
            // Until the first update, the current price is the transaction's ClosePrice and the
            // profit its server-reported Profit.
            CurrentPrice = transaction.ClosePrice;
            Profit = transaction.Profit;
        }

        public TransactionInfoEx Transaction { get { return _transaction; } }
        public bool IsBinaryPosition { get { return _isBinaryPosition; } }
        public ulong OrderId { get { return Transaction.OrderId; } }
        public ulong MTLogin { get { return Transaction.MTLogin; } }
        public string Symbol { get { return Transaction.Symbol; } }
        public TradeCommand Command { get { return Transaction.Command; } }
        public PositionType PositionType { get { return Transaction.PositionType; } }
        public double Volume { get { return Transaction.Volume; } }
        public double OpenPrice { get { return Transaction.OpenPrice; } }
        public double CurrentPrice { get; private set; }
        public double Profit { get; private set; }

        public void UpdateCurrentPrice(double price)
        {
            CurrentPrice = price;
        }

        public void UpdateProfit(double profit)
        {
            Profit = profit;
        }
    }
}
