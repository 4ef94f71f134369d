namespace AlvaTro.Windows.Stock.Data
{
    /// <summary>
    /// A date format string used for one grouping interval (see <see cref="DateFormatCollection"/>).
    /// </summary>
    public class DateFormat
    {
        public DataGroupingInterval GroupingInterval { get; set; }

        public string Format { get; set; }
    }
}
