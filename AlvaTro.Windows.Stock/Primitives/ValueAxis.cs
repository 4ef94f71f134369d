using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using AlvaTro.Windows.Stock.Util;

namespace AlvaTro.Windows.Stock.Primitives
{
    /// <summary>
    /// A vertical axis that maps the values of its <see cref="Graphs"/> onto the plot height.
    /// </summary>
    public class ValueAxis : Axis
    {
        private List<Graph> _graphs = new List<Graph>();

        /// <summary>
        /// Gets or sets how the values of the graphs on this axis are combined.
        /// </summary>
        [Category("Behavior")]
        public ValueAxisType AxisType
        {
            get { return (ValueAxisType)GetValue(AxisTypeProperty); }
            set { SetValue(AxisTypeProperty, value); }
        }

        /// <summary>Identifies the <see cref="AxisType"/> dependency property.</summary>
        public static readonly DependencyProperty AxisTypeProperty = DependencyProperty.Register("AxisType", typeof(ValueAxisType), typeof(ValueAxis),
            new PropertyMetadata(ValueAxisType.Normal, new PropertyChangedCallback(ElementInvalidator.PropertyChanged_InvalidateMeasureArrangeVisualParentMeasureArrange)));

        /// <summary>
        /// Gets or sets a value indicating whether the axis is logarithmic.
        /// </summary>
        [Category("Behavior")]
        public bool IsLogarithmic
        {
            get { return (bool)GetValue(IsLogarithmicProperty); }
            set { SetValue(IsLogarithmicProperty, value); }
        }

        /// <summary>Identifies the <see cref="IsLogarithmic"/> dependency property.</summary>
        public static readonly DependencyProperty IsLogarithmicProperty = DependencyProperty.Register("IsLogarithmic", typeof(bool), typeof(ValueAxis),
            new PropertyMetadata(false, new PropertyChangedCallback(ElementInvalidator.PropertyChanged_InvalidateMeasureArrangeVisualParentMeasureArrange)));

        /// <summary>Puts the minimum at the top.</summary>
        [Category("Behavior")]
        public bool IsReverse
        {
            get { return (bool)GetValue(IsReverseProperty); }
            set { SetValue(IsReverseProperty, value); }
        }

        /// <summary>Identifies the <see cref="IsReverse"/> dependency property.</summary>
        public static readonly DependencyProperty IsReverseProperty = DependencyProperty.Register("IsReverse", typeof(bool), typeof(ValueAxis),
            new PropertyMetadata(false, new PropertyChangedCallback(ElementInvalidator.PropertyChanged_InvalidateMeasureArrangeVisualParentMeasureArrange)));

        /// <summary>Format of the axis values, e.g. "F5"; null gives the general format.</summary>
        [Category("Values")]
        public string ValuesFormatString
        {
            get { return (string)GetValue(ValuesFormatStringProperty); }
            set { SetValue(ValuesFormatStringProperty, value); }
        }

        /// <summary>Identifies the <see cref="ValuesFormatString"/> dependency property.</summary>
        public static readonly DependencyProperty ValuesFormatStringProperty = DependencyProperty.Register("ValuesFormatString", typeof(string), typeof(ValueAxis),
            new PropertyMetadata(null, new PropertyChangedCallback(ElementInvalidator.PropertyChanged_InvalidateMeasure)));

        /// <summary>The graphs drawn on this axis, bottom of the stack first.</summary>
        public List<Graph> Graphs
        {
            get { return _graphs; }
            set { _graphs = value; }
        }

        public double CalculatedMinimum { get; private set; }

        public double CalculatedMaximum { get; private set; }

        /// <summary>The lowest value the axis shows: CalculatedMinimum, or on a logarithmic axis the smallest positive value.</summary>
        public double MinReal { get; private set; }

        /// <summary>Y coordinate of the graphs' base line: zero, or the nearest end of the axis range.</summary>
        public double StartPointCoordinate
        {
            get { return GetCoordinateByValue(IsLogarithmic ? MinReal : Math.Max(CalculatedMinimum, Math.Min(0, CalculatedMaximum))); }
        }

        /// <summary>
        /// Sets the range from the visible values of the graphs and rounds it to about countHint
        /// steps of 1, 2 or 5 times a power of ten: values 1.2341 to 1.2389 with a hint of 5 give
        /// 1.234 to 1.239 in steps of 0.001.
        /// </summary>
        public void SetMinMax(DateTime startDate, DateTime endDate, int countHint)
        {
            List<Graph> graphs = Graphs.Where(g => g.Visibility == Visibility.Visible && g.IsIncludedInMinMaxCalculations).ToList();
            IEnumerable<double> values;
            if (AxisType == ValueAxisType.Stacked100Percent)
                values = new[] { 0.0, 100.0 };
            else if (AxisType == ValueAxisType.Stacked)
                values = graphs.SelectMany(g => g.VisibleDataItems.Select(i => new { i.Date, Value = g.AdjustValue(i.GetValue(g.DataField, g.PeriodValue)) }))
                    .Where(p => !double.IsNaN(p.Value)).GroupBy(p => p.Date).Select(p => p.Sum(q => q.Value)).Concat(new[] { 0.0 });
            else
                values = graphs.SelectMany(g => new[] { g.GetMinimumValue(startDate, endDate), g.GetMaximumValue(startDate, endDate) });
            List<double> list = values.Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToList();
            double min = list.Count > 0 ? list.Min() : 0;
            double max = list.Count > 0 ? list.Max() : 1;
            if (max <= min)
            {
                double d = min == 0 ? 1 : Math.Abs(min) / 100;
                min -= d;
                max += d;
            }
            double rough = (max - min) / Math.Max(1, countHint);
            double magnitude = Math.Pow(10, Math.Floor(Math.Log10(rough)));
            double n = rough / magnitude;
            Step = (n <= 1 ? 1 : n <= 2 ? 2 : n <= 5 ? 5 : 10) * magnitude;
            CalculatedMinimum = Math.Floor(min / Step) * Step;
            CalculatedMaximum = Math.Ceiling(max / Step) * Step;
            // An axis with no graphs draws no grid lines or values.
            GridCount = Graphs.Count == 0 ? -1 : (int)Math.Round((CalculatedMaximum - CalculatedMinimum) / Step);
            MinReal = IsLogarithmic && CalculatedMinimum <= 0 ? list.Where(v => v > 0).DefaultIfEmpty(Step).Min() : CalculatedMinimum;
        }

        /// <summary>Y coordinate of a value; the maximum is at 0 unless the axis is reversed.</summary>
        public double GetCoordinateByValue(double value)
        {
            double ratio = IsLogarithmic
                ? Math.Log10(Math.Max(value, MinReal) / MinReal) / Math.Log10(CalculatedMaximum / MinReal)
                : (value - CalculatedMinimum) / (CalculatedMaximum - CalculatedMinimum);
            return IsReverse ? ratio * Length : (1 - ratio) * Length;
        }

        /// <summary>Stacks the value on the values the graphs below this one have at the date.</summary>
        public double AdjustValue(Graph graph, DateTime date, double value)
        {
            return value + Graphs.TakeWhile(g => g != graph).Sum(g => ValueAt(g, date));
        }

        /// <summary>The stacked value as a percentage of the total of all graphs at the date.</summary>
        public double GetStacked100PercentValue(Graph graph, DateTime date, double value)
        {
            double total = Graphs.Sum(g => ValueAt(g, date));
            return total == 0 ? 0 : AdjustValue(graph, date, value) / total * 100;
        }

        private static double ValueAt(Graph graph, DateTime date)
        {
            double value = graph.Visibility == Visibility.Visible ? graph.AdjustValue(graph.GetValueAtDate(date)) : double.NaN;
            return double.IsNaN(value) ? 0 : value;
        }

        protected override void DrawTicks()
        {
            // Values go right of a left axis and left of a right axis when inside, the other way
            // round when outside.
            double dir = (Location == AxisLocation.Left) == ValuesInside ? 1 : -1;
            for (int i = 0; i <= GridCount; i++)
            {
                double value = CalculatedMinimum + i * Step;
                if (IsLogarithmic && value <= 0)
                    value = MinReal;
                double y = GetCoordinateByValue(value);
                AddTick(0, y, dir * TickLength, y);
                if (i % ValuesFrequency == 0 && !(SkipFirstValue && i == 0) && !(SkipLastValue && i == GridCount))
                    AddValue(value.ToString(ValuesFormatString), new Point(dir * (TickLength + 2), y), dir > 0 ? 0 : 1, 0.5);
            }
        }
    }
}
