using TradePlatformAdapter.Objects;

namespace SelveRo.Proxy
{
    /// <summary>
    /// One expiration offered for a symbol: Period in seconds, Profit and Loss as payout
    /// percentages.
    /// </summary>
    public class ExpirationData
    {
        public int Period { get; set; }
        public int Profit { get; set; }
        public int Loss { get; set; }
    }

    /// <summary>
    /// Id is the position's MetaTrader id (BinaryPositionInfo.MTPositionId).
    /// </summary>
    public class BinaryPositionData
    {
        public ulong Id { get; set; }
    }

    /// <summary>
    /// One opened MAT position, master or sub-account, with its live price and profit.
    /// </summary>
    public class PositionData
    {
        public ulong Login { get; set; }
        public ulong OrderId { get; set; }
        public string Symbol { get; set; }
        public TradeCommand Command { get; set; }
        public double Volume { get; set; }
        public double OpenPrice { get; set; }
        public double CurrentPrice { get; set; }
        public double Profit { get; set; }
    }
}
