using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using AlvaTro.Windows.Stock.Data;
using AlvaTro.Windows.Stock.Util;

namespace AlvaTro.Windows.Stock.Primitives
{
    /// <summary>
    /// The horizontal axis. It maps the items of the main data set, grouped by the chart's grouping
    /// interval, onto its length: one equal step per visible item when the stock chart is equally
    /// spaced, otherwise in proportion to time.
    /// </summary>
    public class DateTimeAxis : Axis
    {
        private bool _invalid = true;
        private bool _equallySpaced;
        private AggregateDataSet _set;
        private DataGroupingInterval _interval;
        private DataGroupingInterval _labelInterval;
        private DateTime _start;
        private int _first;
        private double _steps;
        private double _spanTicks;
        private readonly List<DateTime> _gridLinePlaces = new List<DateTime>();
        private readonly DateFormatCollection _dateFormats = new DateFormatCollection();

        /// <summary>
        /// Creates a new instance of the <see cref="DateTimeAxis"/> with a default label format
        /// for every grouping interval.
        /// </summary>
        public DateTimeAxis()
        {
            foreach (DataGroupingInterval i in Enum.GetValues(typeof(DataGroupingInterval)))
            {
                DateFormats.Add(new DateFormat
                {
                    GroupingInterval = i,
                    Format = i < DataGroupingInterval.Minute ? "T" : i < DataGroupingInterval.Day ? "t" : i < DataGroupingInterval.Month ? "d" : i < DataGroupingInterval.Year ? "MMM yyyy" : "yyyy"
                });
            }
        }

        private static void Dates_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((DateTimeAxis)d).InvalidateEverything();
        }

        /// <summary>
        /// Starting/leftmost date of the axis.
        /// </summary>
        [Category("Data")]
        public DateTime StartDate
        {
            get { return (DateTime)GetValue(StartDateProperty); }
            set { SetValue(StartDateProperty, value); }
        }

        /// <summary>Identifies the <see cref="StartDate"/> dependency property.</summary>
        public static readonly DependencyProperty StartDateProperty = DependencyProperty.Register("StartDate", typeof(DateTime), typeof(DateTimeAxis),
            new PropertyMetadata(DateTime.MinValue, new PropertyChangedCallback(Dates_Changed)));

        /// <summary>
        /// Ending/rightmost date of the axis.
        /// </summary>
        [Category("Data")]
        public DateTime EndDate
        {
            get { return (DateTime)GetValue(EndDateProperty); }
            set { SetValue(EndDateProperty, value); }
        }

        /// <summary>Identifies the <see cref="EndDate"/> dependency property.</summary>
        public static readonly DependencyProperty EndDateProperty = DependencyProperty.Register("EndDate", typeof(DateTime), typeof(DateTimeAxis),
            new PropertyMetadata(DateTime.MaxValue, new PropertyChangedCallback(Dates_Changed)));

        /// <summary>Label formats, one per interval between labels.</summary>
        public DateFormatCollection DateFormats
        {
            get { return _dateFormats; }
        }

        /// <summary>Item dates where a new label interval begins; the first visible item is always one.</summary>
        public List<DateTime> GridLinePlaces
        {
            get
            {
                Update();
                return _gridLinePlaces;
            }
        }

        /// <summary>Width of one grouping period; the whole length when there is no data.</summary>
        public double StepWidth
        {
            get
            {
                Update();
                return _set == null ? Length : Length / _steps;
            }
        }

        /// <summary>Marks the mapping stale and redraws.</summary>
        public void InvalidateEverything()
        {
            _invalid = true;
            InvalidateMeasure();
            InvalidateVisual();
        }

        private void Update()
        {
            if (!_invalid)
                return;
            _invalid = false;
            _set = null;
            _gridLinePlaces.Clear();
            StockChart stockChart = Chart == null ? null : Chart.StockChart;
            if (stockChart == null || stockChart.MainDataSet == null || StartDate == DateTime.MinValue || EndDate == DateTime.MaxValue)
                return;
            _interval = Chart.GroupingInterval;
            AggregateDataSet set = stockChart.MainDataSet.AggregateData[_interval];
            _start = StartDate.GetGroupingDateTime(_interval);
            List<AggregateDataItem> items = set.Items.Where(f => f.Date >= _start && f.Date <= EndDate).ToList();
            _first = items.Count > 0 ? set.Items.IndexOf(items[0]) : 0;
            _equallySpaced = stockChart.IsEquallySpaced;
            _spanTicks = (EndDate.GetNextGroupingDateTime(_interval) - _start).Ticks;
            _steps = _equallySpaced ? Math.Max(1, items.Count) : _spanTicks / (_start.GetNextGroupingDateTime(_interval) - _start).Ticks;
            _set = set;

            // Labels use the finest interval that gives at most one label per 80 pixels.
            int maxLabels = Math.Max(1, (int)(Length / 80));
            _labelInterval = _interval;
            while (_labelInterval < DataGroupingInterval.Year && items.Select(f => f.Date.GetGroupingDateTime(_labelInterval)).Distinct().Count() > maxLabels)
                _labelInterval++;
            for (int i = 0; i < items.Count; i++)
            {
                if (i == 0 || items[i].Date.GetGroupingDateTime(_labelInterval) != items[i - 1].Date.GetGroupingDateTime(_labelInterval))
                    _gridLinePlaces.Add(items[i].Date);
            }
        }

        public double GetCoordinateByValue(DateTime date)
        {
            return GetCoordinateByValue(date, null);
        }

        /// <summary>
        /// X of the middle of the date's step. The index, when given, is the item's position in the
        /// main data set's items of the current grouping; a date that is no item date is placed
        /// after the items before it. NaN while there is no data or the dates are unset.
        /// </summary>
        public double GetCoordinateByValue(DateTime date, int? index)
        {
            Update();
            if (_set == null)
                return double.NaN;
            if (!_equallySpaced)
                return (date - _start).Ticks / _spanTicks * Length + StepWidth / 2;
            int i;
            if (index.HasValue)
                i = index.Value;
            else if (!_set.DateIndices.TryGetValue(date, out i))
                i = _set.Items.Count(f => f.Date < date);
            return (i - _first + 0.5) * StepWidth;
        }

        /// <summary>
        /// The date of the item at x, counted in whole steps toward zero from the first visible
        /// item, so a move of less than a step either way keeps the same item. Clamped to the
        /// first and last item.
        /// </summary>
        public DateTime GetValueByCoordinate(double x)
        {
            Update();
            if (_set == null || _set.Items.Count == 0)
                return StartDate;
            int steps = (int)(x / StepWidth);
            int i;
            if (_equallySpaced)
                i = _first + steps;
            else
            {
                DateTime target = _start.GetNextPrevGroupingDateTime(_interval, steps);
                i = _set.Items.FindLastIndex(f => f.Date <= target);
            }
            return _set.Items[Math.Max(0, Math.Min(_set.Items.Count - 1, i))].Date;
        }

        /// <summary>The item date at x, or null when x lies outside the axis.</summary>
        public DateTime? GetGroupedValueByCoordinate(double x)
        {
            Update();
            if (_set == null || x < 0 || x > Length)
                return null;
            return GetValueByCoordinate(x);
        }

        protected override void DrawTicks()
        {
            Update();
            string format = DateFormats.GetFormat(_labelInterval);
            double dir = ValuesInside ? -1 : 1;
            for (int k = 0; k < _gridLinePlaces.Count; k++)
            {
                double x = GetCoordinateByValue(_gridLinePlaces[k]);
                AddTick(x, 0, x, dir * TickLength);
                bool skip = k == 0 ? SkipFirstValue : SkipLastValue && x + StepWidth >= Length;
                if (k % ValuesFrequency == 0 && !skip)
                    AddValue(_gridLinePlaces[k].ToString(format), new Point(x, dir * (TickLength + 1)), 0.5, ValuesInside ? 1 : 0);
            }
        }
    }
}
