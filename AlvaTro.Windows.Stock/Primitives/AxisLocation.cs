namespace AlvaTro.Windows.Stock.Primitives
{
    /// <summary>
    /// Axis location.
    /// </summary>
    public enum AxisLocation
    {
        /// <summary>
        /// Axis which lies on top of the chart.
        /// </summary>
        Top,
        /// <summary>
        /// Axis which lies bottom of the chart.
        /// </summary>
        Bottom,
        /// <summary>
        /// Axis which lies on the left.
        /// </summary>
        Left,
        /// <summary>
        /// Axis which lies on the right.
        /// </summary>
        Right
    }
}
