using System;
using System.Globalization;
using System.Threading;
using AlvaTro.Windows.Stock.Data;

namespace AlvaTro.Windows.Stock.Util
{
    /// <summary>
    ///     Extensions methods for DateTime
    /// </summary>
    public static class DateTimeExtensions
    {
        /// <summary>
        ///     Gets the first day of week date for the given date
        /// </summary>
        /// <param name="date">The date to get the first day of week for</param>
        /// <returns>A new date representing the first day of week for the given date.</returns>
        public static DateTime GetFirstDayOfWeekDate(this DateTime date)
        {
            // Only a Gregorian culture is used for the week start; other calendars fall back to
            // en-US, which starts weeks on Sunday.
            var culture = Thread.CurrentThread.CurrentCulture.Calendar is GregorianCalendar
                              ? Thread.CurrentThread.CurrentCulture
                              : new CultureInfo("en-US");
            return GetFirstDayOfWeekDate(date, culture);
        }

        /// <summary>
        ///     Gets the first day of week date for the given date
        /// </summary>
        /// <param name="date">The date to get the first day of week for</param>
        /// <param name="culture">The culture to consider</param>
        /// <returns>A new date representing the first day of week for the given date.</returns>
        public static DateTime GetFirstDayOfWeekDate(this DateTime date, CultureInfo culture)
        {
            // Steps back to the most recent week start and drops the time. With a Monday start,
            // Wednesday gives 3 - 1 = 2 days back, and Sunday gives 0 - 1 + 7 = 6 days back.
            var nFirstDayOfWeek = (int) culture.DateTimeFormat.FirstDayOfWeek;

            // ReSharper disable PossibleInvalidOperationException
            var nDayOfWeekModifier = (int) date.DayOfWeek - nFirstDayOfWeek;
            // ReSharper restore PossibleInvalidOperationException
            if (nDayOfWeekModifier < 0)
            {
                nDayOfWeekModifier += 7;
            }
            return date.AddDays(nDayOfWeekModifier*-1).Date;
        }


        /// <summary>
        ///     Gets the grouping DateTime corresponding to the given DateTime.
        /// </summary>
        /// <param name="date">The date to get its corresponding grouping DateTime.</param>
        /// <param name="groupingInterval">The grouping interval</param>
        /// <returns></returns>
        public static DateTime GetGroupingDateTime(this DateTime date, DataGroupingInterval groupingInterval)
        {
            // Floors the date to the start of its bucket. With FifteenMinutes, 10:37:42 becomes
            // 10:30:00.
            DateTime newDate;
            switch (groupingInterval)
            {
                case DataGroupingInterval.Raw:
                    newDate = date;
                    break;
                // The rounded fields other than milliseconds are built without the millisecond
                // argument, so every sub-second part beyond what each case keeps is dropped. Kind
                // is not carried over and comes out Unspecified.
                case DataGroupingInterval.HundredMilliseconds:
                    newDate = new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, date.Second,
                                           date.Millisecond/100*100);
                    break;
                case DataGroupingInterval.Second:
                    newDate = new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, date.Second);
                    break;
                case DataGroupingInterval.FiveSeconds:
                    newDate = new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, date.Second/5*5);
                    break;
                case DataGroupingInterval.FifteenSeconds:
                    newDate = new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute,
                                           date.Second/15*15);
                    break;
                case DataGroupingInterval.Minute:
                    newDate = new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, 0);
                    break;
                case DataGroupingInterval.FiveMinutes:
                    newDate = new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute/5*5, 0);
                    break;
                case DataGroupingInterval.FifteenMinutes:
                    newDate = new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute/15*15, 0);
                    break;
                case DataGroupingInterval.Hour:
                    newDate = new DateTime(date.Year, date.Month, date.Day, date.Hour, 0, 0);
                    break;
                case DataGroupingInterval.SixHours:
                    newDate = new DateTime(date.Year, date.Month, date.Day, date.Hour/6*6, 0, 0);
                    break;
                case DataGroupingInterval.Day:
                    newDate = new DateTime(date.Year, date.Month, date.Day);
                    break;
                case DataGroupingInterval.Week:
                    newDate = GetFirstDayOfWeekDate(date);
                    break;
                case DataGroupingInterval.Month:
                    newDate = new DateTime(date.Year, date.Month, 1);
                    break;
                case DataGroupingInterval.Quarter:
                    // Quarters begin in months 1, 4, 7 and 10; August gives (8 - 1) / 3 * 3 + 1 =
                    // 7.
                    newDate = new DateTime(date.Year, (date.Month - 1)/3*3 + 1, 1);
                    break;
                case DataGroupingInterval.Year:
                    newDate = new DateTime(date.Year, 1, 1);
                    break;
                default:
                    newDate = date;
                    break;
            }
            return newDate;
        }


        /// <summary>
        ///     Gets the closest grouping DateTime value corresponding to the given DateTime.
        /// </summary>
        /// <param name="date">The date to get its corresponding closest grouping DateTime.</param>
        /// <param name="groupingInterval">The grouping interval</param>
        /// <returns></returns>
        public static DateTime GetClosestGroupingDateTime(this DateTime date, DataGroupingInterval groupingInterval)
        {
            // Ties go to the next bucket start because the comparison is strict. The next value is
            // one step after the floored date, so a date already on a boundary returns itself.
            var prevGDT = date.GetGroupingDateTime(groupingInterval);
            var nextGDT = date.GetNextGroupingDateTime(groupingInterval);
            if (date - prevGDT < nextGDT - date)
                return prevGDT;
            return nextGDT;
        }

        /// <summary>
        ///     Gets the next or previous grouping DateTime corresponding to the given DateTime.
        /// </summary>
        /// <param name="date">The date .</param>
        /// <param name="groupingInterval">The grouping interval</param>
        /// <param name="steps">Negative values will result in prevoius DateTime value.</param>
        /// <returns></returns>
        public static DateTime GetNextPrevGroupingDateTime(this DateTime date, DataGroupingInterval groupingInterval,
                                                           int steps
            )
        {
            // Floors first, then steps, so the result is always a bucket start. Steps can be
            // negative and are added to the floored date, not to the input.
            var gDateTime = date.GetGroupingDateTime(groupingInterval);
            var resultDateTime = gDateTime;
            switch (groupingInterval)
            {
                // Raw and any unknown interval both step one millisecond at a time.
                case DataGroupingInterval.Raw:
                default:
                    resultDateTime = gDateTime.AddMilliseconds(steps);
                    break;
                case DataGroupingInterval.HundredMilliseconds:
                    resultDateTime = gDateTime.AddMilliseconds(steps*100);
                    break;
                case DataGroupingInterval.Second:
                    resultDateTime = gDateTime.AddSeconds(steps);
                    break;
                case DataGroupingInterval.FiveSeconds:
                    resultDateTime = gDateTime.AddSeconds(steps*5);
                    break;
                case DataGroupingInterval.FifteenSeconds:
                    resultDateTime = gDateTime.AddSeconds(steps*15);
                    break;
                case DataGroupingInterval.Minute:
                    resultDateTime = gDateTime.AddMinutes(steps);
                    break;
                case DataGroupingInterval.FiveMinutes:
                    resultDateTime = gDateTime.AddMinutes(steps*5);
                    break;
                case DataGroupingInterval.FifteenMinutes:
                    resultDateTime = gDateTime.AddMinutes(steps*15);
                    break;
                case DataGroupingInterval.Hour:
                    resultDateTime = gDateTime.AddHours(steps);
                    break;
                case DataGroupingInterval.SixHours:
                    resultDateTime = gDateTime.AddHours(steps*6);
                    break;
                case DataGroupingInterval.Day:
                    resultDateTime = gDateTime.AddDays(steps);
                    break;
                case DataGroupingInterval.Week:
                    resultDateTime = gDateTime.AddDays(steps*7);
                    break;
                // Month and longer steps use calendar arithmetic, so their length in days varies.
                case DataGroupingInterval.Month:
                    resultDateTime = gDateTime.AddMonths(steps);
                    break;
                case DataGroupingInterval.Quarter:
                    resultDateTime = gDateTime.AddMonths(steps*3);
                    break;
                case DataGroupingInterval.Year:
                    resultDateTime = gDateTime.AddYears(steps);
                    break;
            }
            return resultDateTime;
        }

        /// <summary>
        ///     Gets the next grouping DateTime corresponding to the given DateTime.
        /// </summary>
        /// <param name="date">The date to get its corresponding next grouping DateTime.</param>
        /// <param name="groupingInterval">The grouping interval</param>
        /// <returns></returns>
        public static DateTime GetNextGroupingDateTime(this DateTime date, DataGroupingInterval groupingInterval)
        {
            return GetNextPrevGroupingDateTime(date, groupingInterval, 1);
        }
        /// <summary>
        ///     Gets the previous grouping DateTime corresponding to the given DateTime. This is same calling GetNextPrevGroupingDateTime(date, groupingInterval, -1)
        /// </summary>
        /// <param name="date">The date to get its corresponding next grouping DateTime.</param>
        /// <param name="groupingInterval">The grouping interval</param>
        /// <returns></returns>

        public static DateTime GetPrevGroupingDateTime(this DateTime date, DataGroupingInterval groupingInterval)
        {
            return GetNextPrevGroupingDateTime(date, groupingInterval, -1);
        }




    }
}
