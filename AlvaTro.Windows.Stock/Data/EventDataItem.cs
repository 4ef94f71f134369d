/*
 * Holds one dated event, with an optional range end, a symbol and a description.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace AlvaTro.Windows.Stock.Data
{
    public class EventDataItem
    {
        /// <summary>
        /// NaN marks each numeric value as unset, because a double cannot be null while the dates
        /// use nullable types.
        /// </summary>
        public EventDataItem()
        {
            PercentValue = Double.NaN;
            Value = Double.NaN;
            ToPercentValue = Double.NaN;
            ToValue = Double.NaN;
        }

        public DateTime? Date { get; set; }
        public DateTime? ToDate { get; set; }
        public double Value { get; set; }
        public double ToValue { get; set; }
        public double PercentValue { get; set; }
        public double ToPercentValue { get; set; }
        public string Symbol { get; set; }
        public string Description { get; set; }
    }
}
