using System;

namespace AlvaTro.Windows.Stock.Data
{
    /// <summary>
    ///     Class that represents a single raw data item used for data import.
    /// </summary>
    public class DataItem
    {
        /// <summary>
        /// Every numeric field starts as NaN rather than zero, so a field the import never sets
        /// reads as missing instead of as a real zero price or volume.
        /// </summary>
        public DataItem()
        {
            Open = double.NaN;
            High = double.NaN;
            Low = double.NaN;
            Close = double.NaN;
            Value = double.NaN;
            Volume = double.NaN;
        }

        /// <summary>
        ///     Gets or sets Date for this data item
        /// </summary>
        public DateTime Date { get; set; }

        /// <summary>
        ///     Gets or sets Open for this data item
        /// </summary>
        public double Open { get; set; }

        /// <summary>
        ///     Gets or sets High for this data item
        /// </summary>
        public double High { get; set; }

        /// <summary>
        ///     Gets or sets Low for this data item
        /// </summary>
        public double Low { get; set; }

        /// <summary>
        ///     Gets or sets Close for this data item
        /// </summary>
        public double Close { get; set; }

        /// <summary>
        ///     Gets or sets Value for this data item
        /// </summary>
        public double Value { get; set; }

        /// <summary>
        ///     Gets or sets Volume for this data item
        /// </summary>
        public double Volume { get; set; }
    }
}
