namespace AlvaTro.Windows.Stock.Data
{
    /// <summary>
    /// A date format string used for one grouping interval (see <see cref="DateFormatCollection"/>).
    /// </summary>
    public class DateFormat
    {
        /// <summary>The grouping interval the format is used for.</summary>
        public DataGroupingInterval GroupingInterval { get; set; }

        /// <summary>The date format string, e.g. "d" or "MMM yyyy".</summary>
        public string Format { get; set; }
    }
}
