/*
 * Holds one aggregated data point for a date: open, high, low and close prices, each with a sum
 * and an average, plus a value series and a volume series that each carry open, close, low, high,
 * sum and average figures. GetValue reads one stored number for a DataItemField and a PeriodValue.
 * FieldSelector returns a delegate that reads the same property, so the switch is resolved once
 * and the delegate is applied per item. Both methods hold the same mapping and must be changed
 * together. Nothing here computes the sums or averages: they are whatever the code that fills the
 * item stores.
 */
using System;
namespace AlvaTro.Windows.Stock.Data
{
    /// <summary>
    /// Plain property bag; every figure defaults to 0 until set, so an item that was never filled
    /// reads as zeros for every field and mode.
    /// </summary>
    public class AggregateDataItem
    {
        /// <summary>
        /// Date the aggregated figures belong to; nothing in this class checks or uses it.
        /// </summary>
        public DateTime Date
        { get; set; }

        /// <summary>
        /// Open holds a single number; for the Open field, PeriodValue.First, Last, Min and Max all
        /// return it, so it cannot report a minimum or maximum of opens.
        /// </summary>
        public double Open
        { get; set; }
        /// <summary>
        /// Returned only for DataItemField.Open with PeriodValue.Sum.
        /// </summary>
        public double OpenSum
        { get; set; }
        /// <summary>
        /// Returned only for DataItemField.Open with PeriodValue.Average; it is not checked against
        /// OpenSum.
        /// </summary>
        public double OpenAverage
        { get; set; }
        /// <summary>
        /// High, Low and Close follow the same pattern as Open: one plain figure plus a Sum and an
        /// Average that are read only for the matching PeriodValue.
        /// </summary>
        public double High
        { get; set; }
        public double HighSum
        { get; set; }
        public double HighAverage
        { get; set; }
        public double Low
        { get; set; }
        public double LowSum
        { get; set; }
        public double LowAverage
        { get; set; }
        public double Close
        { get; set; }
        public double CloseSum
        { get; set; }
        public double CloseAverage
        { get; set; }

        /// <summary>
        /// Alias for ValueClose with no storage of its own: setting Value overwrites ValueClose, so
        /// when both are assigned the last write wins.
        /// </summary>
        public double Value
        {
            get { return ValueClose; }
            set { ValueClose = value; }
        }
        /// <summary>
        /// The Value* group backs any field that is not Open, High, Low, Close or Volume, with one
        /// property for each PeriodValue: First reads ValueOpen, Last ValueClose, Min ValueLow and
        /// Max ValueHigh.
        /// </summary>
        public double ValueOpen
        { get; set; }
        public double ValueClose
        { get; set; }
        public double ValueLow
        { get; set; }
        public double ValueHigh
        { get; set; }
        public double ValueSum
        { get; set; }
        public double ValueAverage
        { get; set; }

        /// <summary>
        /// Alias for VolumeClose, so Volume and VolumeClose can never differ.
        /// </summary>
        public double Volume
        {
            get { return VolumeClose; }
            set { VolumeClose = value; }
        }
        /// <summary>
        /// Volume figures get one property for each PeriodValue, unlike the price fields, which
        /// collapse four modes onto one number.
        /// </summary>
        public double VolumeOpen
        { get; set; }
        public double VolumeClose
        { get; set; }
        public double VolumeLow
        { get; set; }
        public double VolumeHigh
        { get; set; }
        public double VolumeSum
        { get; set; }
        public double VolumeAverage
        { get; set; }

        /// <summary>
        /// Picks one stored figure in two steps: the outer switch chooses the property group from
        /// field, and the inner switch chooses the member from periodValue. For example, (High,
        /// Max) returns High, (Volume, Max) returns VolumeHigh, and (Close, Sum) returns CloseSum.
        /// </summary>
        public double GetValue(DataItemField field, PeriodValue periodValue)
        {
            double v;
            switch (field)
            {
                case DataItemField.Open:
                    switch (periodValue)
                    {
                        // For price fields the item stores one price, so Last, Min, Max and First
                        // all give the same number; GetValue(Close, PeriodValue.Min) returns
                        // Close.
                        case PeriodValue.Last:
                        case PeriodValue.Min:
                        case PeriodValue.Max:
                        case PeriodValue.First:
                            v = Open;
                            break;
                        case PeriodValue.Sum:
                            v = OpenSum;
                            break;
                        case PeriodValue.Average:
                            v = OpenAverage;
                            break;
                        // Any PeriodValue not listed falls back to the plain price rather than
                        // throwing.
                        default:
                            v = Open;
                            break;
                    }
                    break;
                case DataItemField.High:
                    switch (periodValue)
                    {
                        case PeriodValue.Last:
                        case PeriodValue.Min:
                        case PeriodValue.Max:
                        case PeriodValue.First:
                            v = High;
                            break;
                        case PeriodValue.Sum:
                            v = HighSum;
                            break;
                        case PeriodValue.Average:
                            v = HighAverage;
                            break;
                        default:
                            v = High;
                            break;
                    }

                    break;
                case DataItemField.Low:
                    switch (periodValue)
                    {
                        case PeriodValue.Last:
                        case PeriodValue.Min:
                        case PeriodValue.Max:
                        case PeriodValue.First:
                            v = Low;
                            break;
                        case PeriodValue.Sum:
                            v = LowSum;
                            break;
                        case PeriodValue.Average:
                            v = LowAverage;
                            break;
                        default:
                            v = Low;
                            break;
                    }

                    break;
                case DataItemField.Close:
                    switch (periodValue)
                    {
                        case PeriodValue.Last:
                        case PeriodValue.Min:
                        case PeriodValue.Max:
                        case PeriodValue.First:
                            v = Close;
                            break;
                        case PeriodValue.Sum:
                            v = CloseSum;
                            break;
                        case PeriodValue.Average:
                            v = CloseAverage;
                            break;
                        default:
                            v = Close;
                            break;
                    }

                    break;
                // Volume has its own switch because it keeps a separate figure for each mode.
                case DataItemField.Volume:
                    switch (periodValue)
                    {
                        // Last reads VolumeClose, so it agrees with the Volume alias.
                        case PeriodValue.Last:
                            v = VolumeClose;
                            break;
                        case PeriodValue.Max:
                            v = VolumeHigh;
                            break;
                        case PeriodValue.Min:
                            v = VolumeLow;
                            break;
                        case PeriodValue.Sum:
                            v = VolumeSum;
                            break;
                        // First maps to the Open-named property, which keeps the naming pattern of
                        // Last to Close.
                        case PeriodValue.First:
                            v = VolumeOpen;
                            break;
                        case PeriodValue.Average:
                            v = VolumeAverage;
                            break;
                        default:
                            v = VolumeClose;
                            break;
                    }

                    break;
                // Any field other than Open, High, Low, Close or Volume, including a value added
                // to the enum later, is served from the Value* properties instead of throwing.
                default:
                    switch (periodValue)
                    {
                        case PeriodValue.Last:
                            v = ValueClose;
                            break;
                        case PeriodValue.Max:
                            v = ValueHigh;
                            break;
                        case PeriodValue.Min:
                            v = ValueLow;
                            break;
                        case PeriodValue.Sum:
                            v = ValueSum;
                            break;
                        case PeriodValue.First:
                            v = ValueOpen;
                            break;
                        case PeriodValue.Average:
                            v = ValueAverage;
                            break;
                        // An unlisted PeriodValue returns ValueClose, the same as Last and as the
                        // Value alias.
                        default:
                            v = ValueClose;
                            break;
                    }
                    break;
            }
            // Each branch assigns v before break, which satisfies C#'s definite-assignment rule
            // without an initializer.
            return v;
        }

        /// <summary>
        /// Static and built for projection: it runs the same switch as GetValue once and returns a
        /// lambda. For any item x, FieldSelector(field, pv)(x) equals x.GetValue(field, pv). A
        /// caller taking the maximum or sum over many items therefore pays for the branch selection
        /// once instead of on every item.
        /// </summary>
        public static Func<AggregateDataItem, double> FieldSelector(DataItemField field, PeriodValue periodValue)
        {
            // Like v in GetValue, ret is assigned on every path, so the method never returns null.
            Func<AggregateDataItem, double> ret;

            switch (field)
            {
                case DataItemField.Open:
                    switch (periodValue)
                    {
                        case PeriodValue.Last:
                        case PeriodValue.Min:
                        case PeriodValue.Max:
                        case PeriodValue.First:
                            // The lambda reads the property when it is invoked, not when it is
                            // created, so changes made to an item after selection are seen.
                            // Passing a null item makes the invocation throw.
                            ret = (f) => f.Open;
                            break;
                        case PeriodValue.Sum:
                            ret = (f) => f.OpenSum;
                            break;
                        case PeriodValue.Average:
                            ret = (f) => f.OpenAverage;
                            break;
                        default:
                            ret = (f) => f.Open;
                            break;
                    }
                    break;
                case DataItemField.High:
                    switch (periodValue)
                    {
                        case PeriodValue.Last:
                        case PeriodValue.Min:
                        case PeriodValue.Max:
                        case PeriodValue.First:
                            ret = (f) => f.High;
                            break;
                        case PeriodValue.Sum:
                            ret = (f) => f.HighSum;
                            break;
                        case PeriodValue.Average:
                            ret = (f) => f.HighAverage;
                            break;
                        default:
                            ret = (f) => f.High;
                            break;
                    }

                    break;
                case DataItemField.Low:
                    switch (periodValue)
                    {
                        case PeriodValue.Last:
                        case PeriodValue.Min:
                        case PeriodValue.Max:
                        case PeriodValue.First:
                            ret = (f) => f.Low;
                            break;
                        case PeriodValue.Sum:
                            ret = (f) => f.LowSum;
                            break;
                        case PeriodValue.Average:
                            ret = (f) => f.LowAverage;
                            break;
                        default:
                            ret = (f) => f.Low;
                            break;
                    }

                    break;
                case DataItemField.Close:
                    switch (periodValue)
                    {
                        case PeriodValue.Last:
                        case PeriodValue.Min:
                        case PeriodValue.Max:
                        case PeriodValue.First:
                            ret = (f) => f.Close;
                            break;
                        case PeriodValue.Sum:
                            ret = (f) => f.CloseSum;
                            break;
                        case PeriodValue.Average:
                            ret = (f) => f.CloseAverage;
                            break;
                        default:
                            ret = (f) => f.Close;
                            break;
                    }

                    break;
                // Volume keeps the mode-specific mapping, so (Volume, First) gives a delegate
                // reading VolumeOpen.
                case DataItemField.Volume:
                    switch (periodValue)
                    {
                        case PeriodValue.Last:
                            ret = (f) => f.VolumeClose;
                            break;
                        case PeriodValue.Max:
                            ret = (f) => f.VolumeHigh;
                            break;
                        case PeriodValue.Min:
                            ret = (f) => f.VolumeLow;
                            break;
                        case PeriodValue.Sum:
                            ret = (f) => f.VolumeSum;
                            break;
                        case PeriodValue.First:
                            ret = (f) => f.VolumeOpen;
                            break;
                        case PeriodValue.Average:
                            ret = (f) => f.VolumeAverage;
                            break;
                        default:
                            ret = (f) => f.VolumeClose;
                            break;
                    }

                    break;
                // Mirrors the default branch of GetValue: unknown fields read Value* properties,
                // and an unknown mode reads ValueClose.
                default:
                    switch (periodValue)
                    {
                        case PeriodValue.Last:
                            ret = (f) => f.ValueClose;
                            break;
                        case PeriodValue.Max:
                            ret = (f) => f.ValueHigh;
                            break;
                        case PeriodValue.Min:
                            ret = (f) => f.ValueLow;
                            break;
                        case PeriodValue.Sum:
                            ret = (f) => f.ValueSum;
                            break;
                        case PeriodValue.First:
                            ret = (f) => f.ValueOpen;
                            break;
                        case PeriodValue.Average:
                            ret = (f) => f.ValueAverage;
                            break;
                        default:
                            ret = (f) => f.ValueClose;
                            break;
                    }
                    break;
            }
            return ret;
        }
    }
}
