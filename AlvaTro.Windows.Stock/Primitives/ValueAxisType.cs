namespace AlvaTro.Windows.Stock.Primitives
{
    /// <summary>
    /// Determines value axis type.
    /// </summary>
    public enum ValueAxisType
    {
        /// <summary>
        /// Determines a plain, unstacked axis type (the default).
        /// </summary>
        Normal,
        /// <summary>
        /// Determines linear axis type.
        /// </summary>
        Linear,
        /// <summary>
        /// Determines stacked linear axis type.
        /// </summary>
        Stacked,
        /// <summary>
        /// Determines stacked linear axis tyep to 100 percent.
        /// </summary>
        Stacked100Percent
    }
}
