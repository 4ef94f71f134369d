/*
 * Checks the chart date grouping helpers and period aggregation against a fixed Friday, 14 August
 * 2020 at 10:37:42. Bars makes one-minute bars dated 0, 1, 2… minutes after that time, each given
 * as open, high, low, close.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using AlvaTro.Windows.Stock.Data;
using AlvaTro.Windows.Stock.Util;
using Xunit;

namespace SelveRo.Tests
{
    public class ChartDataTests
    {
        private static readonly DateTime Time = new DateTime(2020, 8, 14, 10, 37, 42);

        [Fact]
        public void GroupingDateIsTheStartOfItsInterval()
        {
            // 10:37:42 groups to the 10:30 quarter hour, and August lies in the quarter that
            // starts on 1 July.
            Assert.Equal(new DateTime(2020, 8, 14, 10, 30, 0), Time.GetGroupingDateTime(DataGroupingInterval.FifteenMinutes));
            Assert.Equal(new DateTime(2020, 7, 1), Time.GetGroupingDateTime(DataGroupingInterval.Quarter));
        }

        [Fact]
        public void WeekStartWrapsBackPastTheCulturesFirstDay()
        {
            var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            culture.DateTimeFormat.FirstDayOfWeek = DayOfWeek.Monday;
            // 16 August 2020 is a Sunday, so with Monday as the first day the week starts six days
            // earlier and the time of day is dropped.
            Assert.Equal(new DateTime(2020, 8, 10), new DateTime(2020, 8, 16, 9, 0, 0).GetFirstDayOfWeekDate(culture));
        }

        [Fact]
        public void StepsAreCountedFromTheGroupingDate()
        {
            // 10:37:42 first groups to 10:35, and two steps back give 10:25.
            Assert.Equal(new DateTime(2020, 8, 14, 10, 25, 0), Time.GetNextPrevGroupingDateTime(DataGroupingInterval.FiveMinutes, -2));
        }

        [Fact]
        public void PeriodAggregateTakesFirstOpenLastCloseAndExtremesOfOpenHighLowClose()
        {
            var set = Bars(new[] { 1.0, 1.5, 0.9, 1.2 }, new[] { 1.2, 1.3, 0.7, 1.1 }, new[] { 1.1, 1.2, 1.0, 1.8 }, new[] { 5.0, 5, 5, 5 });
            var item = set.GetAggregateDataForPeriod(Time, Time.AddMinutes(2));
            // The bars at 0, 1 and 2 minutes count, the end included, but the 5.0 bar does not.
            // The high is 1.8 because it is the last close, above every high.
            Assert.Equal(new[] { 1.0, 1.8, 0.7, 1.8 }, new[] { item.Open, item.High, item.Low, item.Close });
        }

        [Fact]
        public void PeriodAggregateIsNullWhenNoItemFallsInTheRange()
        {
            // The bars span only the first three minutes, an hour before the range.
            Assert.Null(Bars(new[] { 1.0, 1.0, 1.0, 1.0 }).GetAggregateDataForPeriod(Time.AddHours(1), Time.AddHours(2)));
        }

        private static AggregateDataSet Bars(params double[][] ohlc)
        {
            var items = new List<AggregateDataItem>();
            for (int i = 0; i < ohlc.Length; i++)
                items.Add(new AggregateDataItem { Date = Time.AddMinutes(i), Open = ohlc[i][0], High = ohlc[i][1], Low = ohlc[i][2], Close = ohlc[i][3] });
            return new AggregateDataSet { GroupingInterval = DataGroupingInterval.Minute, Items = items };
        }
    }
}
