/*
 * Plain serializable records for binary option trading: payout and range terms per symbol and
 * period, positions, pending orders and named portfolios. They hold no logic. Each class is a
 * DataContract whose [DataMember] properties are serialized under their own names, in a namespace
 * derived from the CLR namespace, so renaming a property or moving the namespace changes the wire
 * format. No member sets IsRequired, so a message that omits one deserializes to its default: null
 * for strings or arrays, zero for numbers.
 */
using System;
using System.Runtime.Serialization;

namespace TradePlatformAdapter.Objects
{
    /// <summary>
    /// Profit and Loss are payout percentages for a won and a lost position.
    /// </summary>
    [DataContract]
    public class BinaryExpirationInfo
    {
        [DataMember] public string Symbol { get; set; }
        [DataMember] public int PeriodSeconds { get; set; }
        /// <summary>
        /// These are whole percentages only, since they are int, while BinaryPositionInfo holds its
        /// percentages as double.
        /// </summary>
        [DataMember] public int Profit { get; set; }
        [DataMember] public int Loss { get; set; }
    }

    /// <summary>
    /// Ranges and the offset are in points; the payout falls from PayoutRangeMin at RangeMin to
    /// PayoutRangeMax at RangeMax.
    /// </summary>
    [DataContract]
    public class BinaryRangeExpirationInfo
    {
        [DataMember] public string Symbol { get; set; }
        [DataMember] public int PeriodSeconds { get; set; }
        [DataMember] public int RangeMin { get; set; }
        [DataMember] public int RangeMax { get; set; }
        [DataMember] public int RangeOffset { get; set; }
        [DataMember] public int PayoutRangeMin { get; set; }
        [DataMember] public int PayoutRangeMax { get; set; }
    }

    /// <summary>
    /// Times are UTC; CloseTime stays DateTime.MinValue while the position is open. Volume is the
    /// investment.
    /// </summary>
    [DataContract]
    public class BinaryPositionInfo
    {
        [DataMember] public ulong MTPositionId { get; set; }
        [DataMember] public string Symbol { get; set; }
        [DataMember] public BinaryPositionType PositionType { get; set; }
        [DataMember] public double Volume { get; set; }
        [DataMember] public double OpenPrice { get; set; }
        [DataMember] public double ClosePrice { get; set; }
        [DataMember] public DateTime OpenTime { get; set; }
        [DataMember] public DateTime ExpireTime { get; set; }
        [DataMember] public DateTime CloseTime { get; set; }
        [DataMember] public TimeSpan TimeBeforeExpiration { get; set; }
        [DataMember] public double Profit { get; set; }
        [DataMember] public double ProfitPercent { get; set; }
        [DataMember] public double LossPercent { get; set; }
        [DataMember] public double DrawPercent { get; set; }
        /// <summary>
        /// These are prices, unlike the point counts held by BinaryRangeExpirationInfo.
        /// </summary>
        [DataMember] public double RangePriceMin { get; set; }
        [DataMember] public double RangePriceMax { get; set; }
        [DataMember] public ManualCloseMode ManualCloseMode { get; set; }
        [DataMember] public int ManualCloseFreezeTime { get; set; }
        [DataMember] public double ManualCloseCommissionPercent { get; set; }
    }

    /// <summary>
    /// This record has no open or expiry time. It keeps a period in PeriodSeconds and a single
    /// Price, and it is identified by MTOrderId rather than MTPositionId.
    /// </summary>
    [DataContract]
    public class BinaryPendingOrderInfo
    {
        [DataMember] public ulong MTOrderId { get; set; }
        [DataMember] public string Symbol { get; set; }
        [DataMember] public BinaryPositionType PositionType { get; set; }
        [DataMember] public double Volume { get; set; }
        [DataMember] public double Price { get; set; }
        [DataMember] public int PeriodSeconds { get; set; }
    }

    [DataContract]
    public class BinaryPortfolioTradingInfo
    {
        [DataMember] public ulong Id { get; set; }
        [DataMember] public ulong AccountId { get; set; }
        [DataMember] public string Name { get; set; }
        /// <summary>
        /// There is one period for the whole portfolio, so every item shares it, and items carry
        /// only a symbol, a type and an investment.
        /// </summary>
        [DataMember] public int PeriodSeconds { get; set; }
        /// <summary>
        /// This can be null or empty after deserialization, because nothing here enforces at least
        /// one item.
        /// </summary>
        [DataMember] public BinaryPortfolioTradingItem[] Items { get; set; }
    }

    [DataContract]
    public class BinaryPortfolioTradingItem
    {
        [DataMember] public string Symbol { get; set; }
        [DataMember] public BinaryPositionType PositionType { get; set; }
        [DataMember] public double Investment { get; set; }
    }
}
