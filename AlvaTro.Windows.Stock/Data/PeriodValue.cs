namespace AlvaTro.Windows.Stock.Data
{
    /// <summary>
    /// Determines period value type.
    /// </summary>
    public enum PeriodValue
    {
        /// <summary>
        /// First value.
        /// </summary>
        First,
        /// <summary>
        /// Last value.
        /// </summary>
        Last,
        /// <summary>
        /// Minimum value.
        /// </summary>
        Min,
        /// <summary>
        /// Maximum value.
        /// </summary>
        Max,
        /// <summary>
        /// Sum.
        /// </summary>
        Sum,
        /// <summary>
        /// Average value.
        /// </summary>
        Average
    }
}
