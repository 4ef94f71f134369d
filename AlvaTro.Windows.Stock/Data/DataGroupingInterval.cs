namespace AlvaTro.Windows.Stock.Data
{
    /// <summary>
    /// Determitnes data grouping interval.
    /// </summary>
    public enum DataGroupingInterval
    {
        /// <summary>
        /// Raw data.
        /// </summary>
        Raw,
        /// <summary>
        /// Hundred milliseconds data grouping interval.
        /// </summary>
        HundredMilliseconds,
        /// <summary>
        /// Second data grouping interval.
        /// </summary>
        Second,
        /// <summary>
        /// Five seconds data grouping interval.
        /// </summary>
        FiveSeconds,
        /// <summary>
        /// Fifteen seconds data grouping interval.
        /// </summary>
        FifteenSeconds,
        /// <summary>
        /// Minute data grouping interval.
        /// </summary>
        Minute,
        /// <summary>
        /// Five minutes data grouping interval.
        /// </summary>
        FiveMinutes,
        /// <summary>
        /// Fifteen minutes data grouping interval.
        /// </summary>
        FifteenMinutes,
        /// <summary>
        /// Hour data grouping interval.
        /// </summary>
        Hour,
        /// <summary>
        /// six hours data grouping interval.
        /// </summary>
        SixHours,
        /// <summary>
        /// Day data grouping interval.
        /// </summary>
        Day,
        /// <summary>
        /// Week data grouping interval.
        /// </summary>
        Week,
        /// <summary>
        /// Month data grouping interval.
        /// </summary>
        Month,
        /// <summary>
        /// Quarter data grouping interval.
        /// </summary>
        Quarter,
        /// <summary>
        /// Year data grouping interval.
        /// </summary>
        Year
    }
}
