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
        public MatPositionModel(MasterTransactionInfo master, bool isBinaryPosition)
            : this(master, master, isBinaryPosition)
        {
        }

        public MatPositionModel(TransactionInfoEx transaction, MasterTransactionInfo master, bool isBinaryPosition)
        {
            Transaction = transaction;
            IsBinaryPosition = isBinaryPosition;
            CurrentPrice = transaction.ClosePrice;
            Profit = transaction.Profit;
        }

        public TransactionInfoEx Transaction { get; }
        public bool IsBinaryPosition { get; }
        public ulong OrderId => Transaction.OrderId;
        public ulong MTLogin => Transaction.MTLogin;
        public string Symbol => Transaction.Symbol;
        public TradeCommand Command => Transaction.Command;
        public PositionType PositionType => Transaction.PositionType;
        public double Volume => Transaction.Volume;
        public double OpenPrice => Transaction.OpenPrice;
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
