using System;

namespace AlvaTro.Windows.Stock.Util
{
    /// <summary>
    /// Defines element's invalidation types.
    /// </summary>
    [Flags]
    public enum InvalidationType
    {
        /// <summary>
        /// Invalidates measure.
        /// </summary>
        Measure = 1,
        /// <summary>
        /// Invalidates arrange.
        /// </summary>
        Arrange = 2,
        /// <summary>
        /// Invalidates visual (redraws).
        /// </summary>
        Visual = 4,
        /// <summary>
        /// Invalidates measure of parent item (chart).
        /// </summary>
        ParentMeasure = 8,
        /// <summary>
        /// Invalidates arrange of parent item (chart).
        /// </summary>
        ParentArrange = 16
    }
}
