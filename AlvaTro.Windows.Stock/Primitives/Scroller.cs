using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using AlvaTro.Windows.Stock.Util;

namespace AlvaTro.Windows.Stock.Primitives
{
    /// <summary>
    /// An overview chart of the whole main data set with a <see cref="Thumb"/> over it that marks
    /// and moves the stock chart's visible dates.
    /// </summary>
    [TemplatePart(Name = "PART_Chart", Type = typeof(Chart))]
    [TemplatePart(Name = "PART_Thumb", Type = typeof(Thumb))]
    public class Scroller : Control
    {
        private StockChart _stockChart;
        private Thumb _thumb;

        /// <summary>
        /// Creates a new instance of the <see cref="Scroller"/>.
        /// </summary>
        public Scroller()
        {
            DefaultStyleKey = typeof(Scroller);
        }

        /// <summary>The overview chart, which always spans the main data set.</summary>
        public Chart Chart { get; private set; }

        /// <summary>Gets the <see cref="Stock.StockChart"/> whose dates the thumb marks.</summary>
        public StockChart StockChart
        {
            get { return _stockChart; }
            internal set
            {
                _stockChart = value;
                Setup();
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            Chart = (Chart)TreeHelper.TemplateFindName("PART_Chart", this);
            _thumb = (Thumb)TreeHelper.TemplateFindName("PART_Thumb", this);
            Setup();
        }

        /// <summary>Runs once both the stock chart and the template are there.</summary>
        private void Setup()
        {
            if (StockChart == null || Chart == null)
                return;
            Chart.StockChart = StockChart;
            foreach (Graph graph in Chart.Graphs)
                graph.Chart = Chart;
            Chart.SetBinding(Chart.StartDateProperty, new Binding("MainDataSet.StartDate") { Source = StockChart });
            Chart.SetBinding(Chart.EndDateProperty, new Binding("MainDataSet.EndDate") { Source = StockChart });
            _thumb.Scroller = this;
            _thumb.SetBinding(Thumb.SelectedStartDateProperty, new Binding("StartDate") { Source = StockChart, Mode = BindingMode.TwoWay });
            _thumb.SetBinding(Thumb.SelectedEndDateProperty, new Binding("EndDate") { Source = StockChart, Mode = BindingMode.TwoWay });
            // The thumb follows every change of the overview's layout; unchanged positions cause no new pass.
            Chart.LayoutUpdated += (s, e) => _thumb.ArrangeDates();
        }

        /// <summary>Keeps the grouping as it is while the thumb is dragged.</summary>
        public void StartDragging()
        {
            StockChart.IsDraggingInProgress = true;
        }

        /// <summary>Lets the grouping be worked out again once the drag ends.</summary>
        public void EndDragging()
        {
            StockChart.IsDraggingInProgress = false;
        }

        /// <summary>X on the thumb's canvas of a date on the overview chart.</summary>
        public double GetCoordinateByValue(DateTime date)
        {
            return Chart.ChartCanvas == null ? double.NaN : Chart.DateTimeAxis.GetCoordinateByValue(date) + Offset;
        }

        /// <summary>The item date at an x on the thumb's canvas.</summary>
        public DateTime GetValueByCoordinate(double x)
        {
            return Chart.DateTimeAxis.GetValueByCoordinate(x - Offset);
        }

        private double Offset
        {
            get { return Chart.ChartCanvas.TranslatePoint(new Point(), (UIElement)_thumb.Parent).X; }
        }
    }
}
