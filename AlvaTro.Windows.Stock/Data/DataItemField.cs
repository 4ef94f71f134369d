namespace AlvaTro.Windows.Stock.Data
{
    /// <summary>
    /// Determines data item field.
    /// </summary>
    public enum DataItemField
    {
        /// <summary>
        /// Aggregated open value.
        /// </summary>
        Open,
        /// <summary>
        /// Aggregated high value.
        /// </summary>
        High,
        /// <summary>
        /// Aggregated low value.
        /// </summary>
        Low,
        /// <summary>
        /// Aggregated close value.
        /// </summary>
        Close,
        /// <summary>
        /// Aggregated value.
        /// </summary>
        Value,
        /// <summary>
        /// volume value.
        /// </summary>
        Volume
    }
}
