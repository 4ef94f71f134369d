using System;
using System.Runtime.Serialization;

namespace TradePlatformAdapter.Objects
{
    /// <summary>
    /// Multiply is 10^Precision and PointSize its inverse; LimitStopLevel is in points.
    /// </summary>
    [DataContract]
    public class SymbolInfo
    {
        [DataMember] public string Symbol { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public int Precision { get; set; }
        [DataMember] public double Multiply { get; set; }
        [DataMember] public double PointSize { get; set; }
        [DataMember] public double ContractSize { get; set; }
        [DataMember] public ProfitCalculationMode ProfitCalculationMode { get; set; }
        [DataMember] public int LimitStopLevel { get; set; }
        [DataMember] public bool PendingOrdersEnabled { get; set; }
    }

    [DataContract]
    public class TickInfo
    {
        [DataMember] public string Symbol { get; set; }
        [DataMember] public DateTime Time { get; set; }
        [DataMember] public double Bid { get; set; }
        [DataMember] public double Ask { get; set; }
    }

    /// <summary>
    /// Time is the server's local time, TimeZone its offset from UTC in hours.
    /// </summary>
    [DataContract]
    public class ServerInfo
    {
        [DataMember] public DateTime Time { get; set; }
        [DataMember] public int TimeZone { get; set; }
    }

    [DataContract]
    public class QuotationInfo
    {
        [DataMember] public DateTime Time { get; set; }
        [DataMember] public double Open { get; set; }
        [DataMember] public double High { get; set; }
        [DataMember] public double Low { get; set; }
        [DataMember] public double Close { get; set; }
    }

    /// <summary>
    /// TimeAgo is the age of the signal in seconds.
    /// </summary>
    [DataContract]
    public class AutochartistAnalyticsInfo
    {
        [DataMember] public string Symbol { get; set; }
        [DataMember] public int TimeAgo { get; set; }
    }

    [DataContract]
    public class LogItemInfo
    {
        [DataMember] public long Id { get; set; }
        [DataMember] public DateTime Time { get; set; }
        [DataMember] public string Message { get; set; }
    }

    [DataContract]
    public class PositionInfo
    {
        [DataMember] public ulong Id { get; set; }
        [DataMember] public double ClosePrice { get; set; }
        [DataMember] public double Profit { get; set; }
    }

    /// <summary>
    /// Message is the refusal's readable text, e.g. "Invalid symbol.".
    /// </summary>
    [DataContract]
    public class ServiceFaultInfo
    {
        [DataMember] public string Message { get; set; }
    }
}
