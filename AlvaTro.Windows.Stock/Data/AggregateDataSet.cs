using System;
using System.Collections.Generic;
using System.Linq;

namespace AlvaTro.Windows.Stock.Data
{
    /// <summary>
    /// Class containing aggregated data to be displayed by the chart.
    /// </summary>
    public class AggregateDataSet
    {

        /// <summary>
        /// Gets or sets the grouping interval.
        /// </summary>
        /// <value>The grouping interval.</value>
        public DataGroupingInterval GroupingInterval { get; set; }

        /// <summary>
        /// Assigning a new list does not rebuild DateIndices; call SetDateIndices after replacing
        /// or reordering Items.
        /// </summary>
        private List<AggregateDataItem> _items= new List<AggregateDataItem>();

        /// <summary>
        /// Gets or sets the items.
        /// </summary>
        /// <value>The items.</value>
        public List<AggregateDataItem> Items { get { return _items; } set { _items = value; } }

        /// <summary>
        /// Gets the start date.
        /// </summary>
        /// <value>The start date.</value>
        public DateTime StartDate
        {
            get
            {
                // With no items, StartDate is DateTime.MinValue and EndDate is DateTime.MaxValue,
                // so an empty set reports the widest possible range.
                if (Items.Count > 0)
                {
                    // Min scans every item, so StartDate is right even when Items is unsorted.
                    return Items.Min(f => f.Date);
                }
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Gets the end date.
        /// </summary>
        /// <value>The end date.</value>
        public DateTime EndDate
        {
            get
            {
                if (Items.Count > 0)
                {
                    return Items.Max(f => f.Date);
                }
                return DateTime.MaxValue;
            }
        }


        #region Methods

        /// <summary>
        /// Gets the date of the next period.
        /// </summary>
        /// <param name="date">The date.</param>
        /// <returns></returns>
        public DateTime GetNextPeriodDate(DateTime date)
        {
            // Steps use calendar arithmetic, so periods are not of fixed length. AddMonths clamps
            // to the month's last day: Jan 31 plus Month gives Feb 28 or 29, and plus Quarter
            // gives Apr 30.
            switch (GroupingInterval)
            {
                case DataGroupingInterval.Year:
                    return date.AddYears(1);
                case DataGroupingInterval.Quarter:
                    return date.AddMonths(3);
                case DataGroupingInterval.Month:
                    return date.AddMonths(1);
                case DataGroupingInterval.Week:
                    return date.AddDays(7);
                case DataGroupingInterval.Day:
                    return date.AddDays(1);
                case DataGroupingInterval.SixHours:
                    return date.AddHours(6);
                case DataGroupingInterval.Hour:
                    return date.AddHours(1);
                case DataGroupingInterval.FifteenMinutes:
                    return date.AddMinutes(15);
                case DataGroupingInterval.FiveMinutes:
                    return date.AddMinutes(5);
                case DataGroupingInterval.Minute:
                    return date.AddMinutes(1);
                case DataGroupingInterval.FifteenSeconds:
                    return date.AddSeconds(15);
                case DataGroupingInterval.FiveSeconds:
                    return date.AddSeconds(5);
                case DataGroupingInterval.Second:
                    return date.AddSeconds(1);
                case DataGroupingInterval.HundredMilliseconds:
                    return date.AddMilliseconds(100);
                // Raw, and any value not listed here, advances by one millisecond.
                case DataGroupingInterval.Raw:
                default:
                    return date.AddMilliseconds(1);
            }
        }

        /// <summary>
        /// Gets the aggregate data for a period.
        /// </summary>
        /// <param name="startDate">The start date.</param>
        /// <param name="endDate">The end date.</param>
        /// <returns></returns>
        public AggregateDataItem GetAggregateDataForPeriod(DateTime startDate, DateTime endDate)
        {
            if (Items.Count > 0)
            {
                // The grouping key is the same for every item, so all items within the inclusive
                // range form a single group and the result is one aggregate.
                var data = from di in Items
                           where di.Date >= startDate && di.Date <= endDate
                           group di by Items[0].Date into gr
                           select new AggregateDataItem()
                           {
                               // First and Last follow list order, so Open, Close, ValueOpen and
                               // VolumeOpen come from the earliest in-range item only when Items
                               // is sorted by date. High and Low also consider each item's Open
                               // and Close.
                               Date = gr.First().Date,
                               Open = gr.First().Open,
                               OpenSum = gr.Sum(f => f.OpenSum),
                               OpenAverage = gr.Average(f => f.OpenAverage),
                               High = gr.Max(f => Math.Max(Math.Max(f.Open, f.High), f.Close)),
                               HighSum = gr.Sum(f => f.HighSum),
                               HighAverage = gr.Average(f => f.HighAverage),
                               Low = gr.Min(f => Math.Min(Math.Min(f.Open, f.Low), f.Close)),
                               LowSum = gr.Sum(f => f.LowSum),
                               LowAverage = gr.Average(f => f.LowAverage),
                               Close = gr.Last().Close,
                               CloseSum = gr.Sum(f => f.CloseSum),
                               CloseAverage = gr.Average(f => f.CloseAverage),
                               ValueOpen = gr.First().ValueOpen,
                               ValueClose = gr.Last().ValueClose,
                               ValueLow = gr.Min(f => f.ValueLow),
                               ValueHigh = gr.Max(f => f.ValueHigh),
                               ValueSum = gr.Sum(f => f.ValueSum),
                               ValueAverage = gr.Average(f => f.ValueAverage),
                               VolumeOpen = gr.First().VolumeOpen,
                               VolumeClose = gr.Last().VolumeClose,
                               VolumeLow = gr.Min(f => f.VolumeLow),
                               VolumeHigh = gr.Max(f => f.VolumeHigh),
                               VolumeSum = gr.Sum(f => f.VolumeSum),
                               VolumeAverage = gr.Average(f => f.VolumeAverage)
                           };

                // Returns null both when Items is empty and when no item falls between startDate
                // and endDate.
                return data.FirstOrDefault();
            }
            return null;
        }

        /// <summary>
        /// Gets the visibl item count.
        /// </summary>
        /// <param name="startDate">The start date.</param>
        /// <param name="endDate">The end date.</param>
        /// <returns></returns>
        public int GetVisiblItemCount(DateTime startDate, DateTime endDate)
        {
            // Both bounds are inclusive.
            return (from di in Items
                    where di.Date >= startDate && di.Date <= endDate
                    select di).Count();
        }

        /// <summary>
        /// Gets the period value change.
        /// </summary>
        /// <param name="dataField">The data field.</param>
        /// <param name="periodValue">The period value.</param>
        /// <param name="startDate">The start date.</param>
        /// <param name="endDate">The end date.</param>
        /// <returns></returns>
        public double GetPeriodValueChange(DataItemField dataField, PeriodValue periodValue, DateTime startDate, DateTime endDate)
        {
            // Takes the first item at or after startDate and the last item at or before endDate,
            // in list order. The result depends on Items being sorted.
            var firstItem = Items.FirstOrDefault(f => f.Date >= startDate);
            var lastItem = Items.LastOrDefault(f => f.Date <= endDate);
            if (firstItem != null && lastItem != null)
            {
                // Returns NaN when either end has no matching item.
                return lastItem.GetValue(dataField, periodValue) - firstItem.GetValue(dataField, periodValue);
            }
            return Double.NaN;
        }

        /// <summary>
        /// Gets the period percent change.
        /// </summary>
        /// <param name="dataField">The data field.</param>
        /// <param name="periodValue">The period value.</param>
        /// <param name="startDate">The start date.</param>
        /// <param name="endDate">The end date.</param>
        /// <returns></returns>
        public double GetPeriodPercentChange(DataItemField dataField, PeriodValue periodValue, DateTime startDate, DateTime endDate)
        {
            var firstItem = Items.FirstOrDefault(f => f.Date >= startDate);
            var lastItem = Items.LastOrDefault(f => f.Date <= endDate);
            if (firstItem != null && lastItem != null)
            {
                // Example: a first value of 50 and a last value of 55 give 55 / 50 * 100 - 100 =
                // 10. A first value of 0 makes the double division yield infinity or NaN instead
                // of throwing.
                return lastItem.GetValue(dataField, periodValue) / firstItem.GetValue(dataField, periodValue) * 100.0 - 100.0;
            }
            return Double.NaN;
        }

        #endregion

        #region Indices data

        /// <summary>
        /// Maps each distinct date to the index of its first occurrence in Items; the list must be
        /// sorted by date for these indices to mark where a date begins.
        /// </summary>
        Dictionary<DateTime, int> _dateIndices = new Dictionary<DateTime, int>();

        /// <summary>
        /// Returns date as a key, and index (this.items list) of the first occurence. Items MUST BE SORTED by date!
        /// </summary>
        /// <value>The date indices.</value>
        public Dictionary<DateTime, int> DateIndices { get { return _dateIndices; } }

        internal void SetDateIndices()
        {
            // Rebuilt from scratch each call, so stale entries from a previous Items list never
            // survive.
            _dateIndices.Clear();

            for (int i = 0; i < Items.Count; i++)
            {
                // For duplicate dates, only the earliest index is kept.
                if (!_dateIndices.ContainsKey(Items[i].Date))
                {
                    _dateIndices.Add(Items[i].Date, i);
                }
            }
        }
        #endregion
    }
}
