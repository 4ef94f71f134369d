using System;

namespace AlvaTro.Windows.Stock.Primitives
{
    /// <summary>
    /// Determitnes unit for calculating TimeSpan duration.
    /// </summary>
    public enum DurationInputFormat
    {
        /// <summary>
        /// Use ticks.
        /// </summary>
        Ticks,
        /// <summary>
        /// Use milliseconds.
        /// </summary>
        Milliseconds,
        /// <summary>
        /// Use seconds.
        /// </summary>
        Seconds,
        /// <summary>
        /// Use minutes.
        /// </summary>
        Minutes,
        /// <summary>
        /// Use hours.
        /// </summary>
        Hours,
        /// <summary>
        /// Use days.
        /// </summary>
        Days
    }
}
