using System.Runtime.Serialization;

namespace TradePlatformAdapter.Objects
{
    [DataContract]
    public enum BinaryPositionType
    {
        [EnumMember] Up,
        [EnumMember] Down,
        [EnumMember] Big,
        [EnumMember] Small,
        [EnumMember] Even,
        [EnumMember] Odd,
        [EnumMember] Range
    }

    [DataContract]
    public enum BinaryExpirationType
    {
        [EnumMember] Binary,
        [EnumMember] Range
    }

    /// <summary>
    /// How a binary position may be closed before expiry: not at all, for a fixed commission, or
    /// for a result prorated by elapsed time less the commission.
    /// </summary>
    [DataContract]
    public enum ManualCloseMode
    {
        [EnumMember] Disabled,
        [EnumMember] FixedCommission,
        [EnumMember] DynamicCommission
    }

    [DataContract]
    public enum TradeCommand
    {
        [EnumMember] Buy,
        [EnumMember] Sell
    }

    [DataContract]
    public enum ProfitCalculationMode
    {
        [EnumMember] Forex,
        [EnumMember] Cfd,
        [EnumMember] Futures
    }

    [DataContract]
    public enum QuotationPeriod
    {
        [EnumMember] _1M
    }
}
