using System.Runtime.Serialization;

namespace TradePlatformAdapter.Objects.MAT
{
    [DataContract]
    public enum PositionType
    {
        [EnumMember] Opened,
        [EnumMember] Closed
    }

    /// <summary>
    /// A forex position of one MetaTrader login; ClosePrice is the current price while it is open.
    /// </summary>
    [DataContract]
    public class TransactionInfoEx
    {
        [DataMember] public ulong OrderId { get; set; }
        [DataMember] public ulong MTLogin { get; set; }
        [DataMember] public string Symbol { get; set; }
        [DataMember] public TradeCommand Command { get; set; }
        [DataMember] public PositionType PositionType { get; set; }
        [DataMember] public double Volume { get; set; }
        [DataMember] public double OpenPrice { get; set; }
        [DataMember] public double ClosePrice { get; set; }
        [DataMember] public double StopLoss { get; set; }
        [DataMember] public double TakeProfit { get; set; }
        [DataMember] public double Profit { get; set; }
        [DataMember] public string Comment { get; set; }
    }

    /// <summary>
    /// The master account's position with the sub-account positions allocated from it.
    /// </summary>
    [DataContract]
    public class MasterTransactionInfo : TransactionInfoEx
    {
        [DataMember] public TransactionInfoEx[] SubTransactions { get; set; }
    }
}
