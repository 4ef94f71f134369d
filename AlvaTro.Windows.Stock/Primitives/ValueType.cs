using System;

namespace AlvaTro.Windows.Stock.Primitives
{
    /// <summary>
    /// Value type.
    /// </summary>
    public enum ValueType
    {
        /// <summary>
        /// Number of basic type double.
        /// </summary>
        Number,
        /// <summary>
        /// Standard TimeSpan type.
        /// </summary>
        Duration
    }
}
