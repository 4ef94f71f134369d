namespace AlvaTro.Windows.Stock.Primitives
{
    /// <summary>
    /// Determines legend item value type.
    /// </summary>
    public enum LegendItemType
    {
        /// <summary>
        /// None.
        /// </summary>
        None,
        /// <summary>
        /// Absolute value.
        /// </summary>
        Value,
        /// <summary>
        /// Value change between first and last visible values.
        /// </summary>
        ValueChange,
        /// <summary>
        /// Percent value change between first and last visible values.
        /// </summary>
        PercentChange,
        /// <summary>
        /// Open Close values. Can be used only with mouse over event.
        /// </summary>
        OpenClose,
        /// <summary>
        /// Open High Low Close values. Can be used only with mouse over event.
        /// </summary>
        Ohlc
    }
}
