/*
 * Keeps a collection of date formats in which inserting a format for a grouping interval that is
 * already present replaces the old entry, and looks up the format for an interval, falling back to
 * "G".
 */
using System.Collections.ObjectModel;
using System.Linq;
namespace AlvaTro.Windows.Stock.Data
{
    public class DateFormatCollection : ObservableCollection<DateFormat>
    {
        protected override void InsertItem(int index, DateFormat item)
        {
            DateFormat df = this.FirstOrDefault(f => f.GroupingInterval == item.GroupingInterval);
            if (df == null)
            {
                base.InsertItem(index, item);
            }
            else
            {
                // The replacement goes to the end and the requested index is ignored; Add calls
                // InsertItem again, and by then the old entry is gone, so the item is inserted
                // normally.
                base.Remove(df);
                base.Add(item);
            }
        }

        public string GetFormat(DataGroupingInterval interval)
        {
            DateFormat df = this.FirstOrDefault(f => f.GroupingInterval == interval);
            if (df != null && !string.IsNullOrEmpty(df.Format))
            {
                return df.Format;
            }
            return "G";
        }
    }
}
