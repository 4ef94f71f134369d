using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using AlvaTro.Windows.Stock.Data;
using AlvaTro.Windows.Stock.Primitives;
using AlvaTro.Windows.Stock.Util;

namespace AlvaTro.Windows.Stock
{
    /// <summary>
    /// The top-level control: holds the <see cref="DataSets"/>, stacks its <see cref="Charts"/>
    /// one above the other, keeps their visible dates in step and picks the grouping interval.
    /// </summary>
    [TemplatePart(Name = "PART_ChartGrid", Type = typeof(Grid))]
    [TemplatePart(Name = "PART_Scroller", Type = typeof(Scroller))]
    public class StockChart : Control
    {
        // Coarser grouping is chosen while more items than this would be visible.
        private const int MaxVisibleItems = 200;
        private static readonly Brush[] Palette = { Brushes.SteelBlue, Brushes.DarkOrange, Brushes.SeaGreen, Brushes.Crimson, Brushes.MediumPurple, Brushes.Goldenrod };

        private readonly ObservableCollection<DataSet> _dataSets = new ObservableCollection<DataSet>();
        private readonly ObservableCollection<Chart> _charts = new ObservableCollection<Chart>();
        private Grid _chartGrid;
        private Scroller _scroller;
        private bool _groupingInvalid = true;
        private bool _refreshing;
        private bool _dateChange;
        private bool _dragging;
        private DataGroupingInterval _grouping;

        /// <summary>
        /// Creates a new instance of the <see cref="StockChart"/>.
        /// </summary>
        public StockChart()
        {
            DefaultStyleKey = typeof(StockChart);
            _dataSets.CollectionChanged += DataSets_CollectionChanged;
            _charts.CollectionChanged += Charts_CollectionChanged;
        }

        /// <summary>
        /// The data sets the charts can show.
        /// </summary>
        public ObservableCollection<DataSet> DataSets
        {
            get { return _dataSets; }
        }

        /// <summary>
        /// The charts, stacked one above the other.
        /// </summary>
        public ObservableCollection<Chart> Charts
        {
            get { return _charts; }
        }

        /// <summary>First visible date of every chart.</summary>
        [Category("Data")]
        public DateTime StartDate
        {
            get { return (DateTime)GetValue(StartDateProperty); }
            set { SetValue(StartDateProperty, value); }
        }

        /// <summary>Identifies the <see cref="StartDate"/> dependency property.</summary>
        public static readonly DependencyProperty StartDateProperty = DependencyProperty.Register("StartDate", typeof(DateTime), typeof(StockChart),
            new PropertyMetadata(DateTime.MinValue, new PropertyChangedCallback(Dates_Changed)));

        /// <summary>Last visible date of every chart.</summary>
        [Category("Data")]
        public DateTime EndDate
        {
            get { return (DateTime)GetValue(EndDateProperty); }
            set { SetValue(EndDateProperty, value); }
        }

        /// <summary>Identifies the <see cref="EndDate"/> dependency property.</summary>
        public static readonly DependencyProperty EndDateProperty = DependencyProperty.Register("EndDate", typeof(DateTime), typeof(StockChart),
            new PropertyMetadata(DateTime.MaxValue, new PropertyChangedCallback(Dates_Changed)));

        /// <summary>The data set graphs without their own data set show; by default the first one.</summary>
        [Category("Data")]
        public DataSet MainDataSet
        {
            get { return (DataSet)GetValue(MainDataSetProperty); }
            set { SetValue(MainDataSetProperty, value); }
        }

        /// <summary>Identifies the <see cref="MainDataSet"/> dependency property.</summary>
        public static readonly DependencyProperty MainDataSetProperty = DependencyProperty.Register("MainDataSet", typeof(DataSet), typeof(StockChart),
            new PropertyMetadata(null, new PropertyChangedCallback(MainDataSet_Changed)));

        /// <summary>Whether every item gets the same width on the date axis, gaps in time left out.</summary>
        [Category("Behavior")]
        public bool IsEquallySpaced
        {
            get { return (bool)GetValue(IsEquallySpacedProperty); }
            set { SetValue(IsEquallySpacedProperty, value); }
        }

        /// <summary>Identifies the <see cref="IsEquallySpaced"/> dependency property.</summary>
        public static readonly DependencyProperty IsEquallySpacedProperty = DependencyProperty.Register("IsEquallySpaced", typeof(bool), typeof(StockChart),
            new PropertyMetadata(true, new PropertyChangedCallback(IsEquallySpaced_Changed)));

        /// <summary>
        /// The <see cref="Primitives.PeriodSelector"/> that sets the dates of this stock chart.
        /// </summary>
        [Category("Behavior")]
        public PeriodSelector PeriodSelector
        {
            get { return (PeriodSelector)GetValue(PeriodSelectorProperty); }
            set { SetValue(PeriodSelectorProperty, value); }
        }

        /// <summary>Identifies the <see cref="PeriodSelector"/> dependency property.</summary>
        public static readonly DependencyProperty PeriodSelectorProperty = DependencyProperty.Register("PeriodSelector", typeof(PeriodSelector), typeof(StockChart),
            new PropertyMetadata(null, new PropertyChangedCallback(PeriodSelector_Changed)));

        /// <summary>
        /// Gets or sets the brush that is used for drawing the background of the event balloons.
        /// </summary>
        [Category("Event bullets")]
        public Brush BalloonBackground
        {
            get { return (Brush)GetValue(BalloonBackgroundProperty); }
            set { SetValue(BalloonBackgroundProperty, value); }
        }

        /// <summary>Identifies the <see cref="BalloonBackground"/> dependency property.</summary>
        public static readonly DependencyProperty BalloonBackgroundProperty = DependencyProperty.Register("BalloonBackground", typeof(Brush), typeof(StockChart),
            new PropertyMetadata(Brushes.LightYellow));

        /// <summary>
        /// Gets or sets the brush that is used for drawing the border of the event balloons.
        /// </summary>
        [Category("Event bullets")]
        public Brush BalloonBorderBrush
        {
            get { return (Brush)GetValue(BalloonBorderBrushProperty); }
            set { SetValue(BalloonBorderBrushProperty, value); }
        }

        /// <summary>Identifies the <see cref="BalloonBorderBrush"/> dependency property.</summary>
        public static readonly DependencyProperty BalloonBorderBrushProperty = DependencyProperty.Register("BalloonBorderBrush", typeof(Brush), typeof(StockChart),
            new PropertyMetadata(Brushes.Gray));

        /// <summary>
        /// Gets or sets the thickness of the event balloon border.
        /// </summary>
        [Category("Event bullets")]
        public Thickness BalloonBorderThickness
        {
            get { return (Thickness)GetValue(BalloonBorderThicknessProperty); }
            set { SetValue(BalloonBorderThicknessProperty, value); }
        }

        /// <summary>Identifies the <see cref="BalloonBorderThickness"/> dependency property.</summary>
        public static readonly DependencyProperty BalloonBorderThicknessProperty = DependencyProperty.Register("BalloonBorderThickness", typeof(Thickness), typeof(StockChart),
            new PropertyMetadata(new Thickness(1)));

        /// <summary>
        /// Gets or sets the corner radius of the event balloons.
        /// </summary>
        [Category("Event bullets")]
        public CornerRadius BalloonCornerRadius
        {
            get { return (CornerRadius)GetValue(BalloonCornerRadiusProperty); }
            set { SetValue(BalloonCornerRadiusProperty, value); }
        }

        /// <summary>Identifies the <see cref="BalloonCornerRadius"/> dependency property.</summary>
        public static readonly DependencyProperty BalloonCornerRadiusProperty = DependencyProperty.Register("BalloonCornerRadius", typeof(CornerRadius), typeof(StockChart),
            new PropertyMetadata(new CornerRadius(4)));

        /// <summary>
        /// Gets or sets the brush that is used for the text of the event balloons.
        /// </summary>
        [Category("Event bullets")]
        public Brush BalloonForeground
        {
            get { return (Brush)GetValue(BalloonForegroundProperty); }
            set { SetValue(BalloonForegroundProperty, value); }
        }

        /// <summary>Identifies the <see cref="BalloonForeground"/> dependency property.</summary>
        public static readonly DependencyProperty BalloonForegroundProperty = DependencyProperty.Register("BalloonForeground", typeof(Brush), typeof(StockChart),
            new PropertyMetadata(Brushes.Black));

        /// <summary>NaN keeps the balloon's own font size.</summary>
        [Category("Event bullets")]
        public double BalloonFontSize
        {
            get { return (double)GetValue(BalloonFontSizeProperty); }
            set { SetValue(BalloonFontSizeProperty, value); }
        }

        /// <summary>Identifies the <see cref="BalloonFontSize"/> dependency property.</summary>
        public static readonly DependencyProperty BalloonFontSizeProperty = DependencyProperty.Register("BalloonFontSize", typeof(double), typeof(StockChart),
            new PropertyMetadata(double.NaN));

        /// <summary>Data sets other than the main one that are selected for comparison.</summary>
        public IEnumerable<DataSet> ComparisonDataSets
        {
            get { return DataSets.Where(d => d != MainDataSet && d.IsSelectedForComparison && d.IsVisibleInCompareDataSetSelector).ToList(); }
        }

        /// <summary>
        /// Set while StartDate and EndDate are changed together; the grouping is worked out again
        /// once it is cleared.
        /// </summary>
        public bool IsDateChangeInProgress
        {
            get { return _dateChange; }
            set { _dateChange = value; DatesChanged(); }
        }

        /// <summary>Set while the user drags; the grouping stays as it is until the drag ends.</summary>
        public bool IsDraggingInProgress
        {
            get { return _dragging; }
            set { _dragging = value; DatesChanged(); }
        }

        /// <summary>
        /// The finest interval, from the main data set's precision up, that shows at most
        /// MaxVisibleItems items between the dates; 30 one-minute bars stay Minute.
        /// </summary>
        public DataGroupingInterval CurrentGroupingInterval
        {
            get
            {
                if (_groupingInvalid && MainDataSet != null && DatesAreSet)
                {
                    // Reading the aggregates may process the items, which invalidates the grouping again.
                    Dictionary<DataGroupingInterval, AggregateDataSet> data = MainDataSet.AggregateData;
                    _groupingInvalid = false;
                    _grouping = MainDataSet.DataPrecision;
                    while (_grouping < DataGroupingInterval.Year && data[_grouping].GetVisiblItemCount(StartDate.GetGroupingDateTime(_grouping), EndDate) > MaxVisibleItems)
                        _grouping++;
                }
                return _grouping;
            }
        }

        /// <summary>Number of main data set items between the dates in the current grouping, at least 1.</summary>
        public int VisibleItemCount
        {
            get
            {
                DataGroupingInterval interval = CurrentGroupingInterval;
                return MainDataSet == null ? 1 : Math.Max(1, MainDataSet.AggregateData[interval].GetVisiblItemCount(StartDate.GetGroupingDateTime(interval), EndDate));
            }
        }

        private bool DatesAreSet
        {
            get { return StartDate > DateTime.MinValue && EndDate < DateTime.MaxValue; }
        }

        private static void Dates_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((StockChart)d).DatesChanged();
        }

        private void DatesChanged()
        {
            if (!_dateChange && !_dragging)
            {
                InvalidateGroupingInterval();
                Refresh();
            }
        }

        private static void IsEquallySpaced_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((StockChart)d).Refresh();
        }

        private static void MainDataSet_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            StockChart stockChart = (StockChart)d;
            stockChart.InvalidateGroupingInterval();
            stockChart.ProcessComparisonCharts();
            stockChart.Refresh();
        }

        private static void PeriodSelector_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != null)
                ((PeriodSelector)e.NewValue).StockChart = (StockChart)d;
        }

        private void DataSets_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
                foreach (DataSet dataSet in e.OldItems)
                    dataSet.StockChart = null;
            if (e.NewItems != null)
                foreach (DataSet dataSet in e.NewItems)
                    dataSet.StockChart = this;
            SetMainDataSets();
            SetComparisonDataSets();
        }

        /// <summary>
        /// A chart joins with both value axes (so they can be styled before it is shown), its graphs
        /// resolve their data sets, and its dates follow this control's both ways.
        /// </summary>
        private void Charts_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
                foreach (Chart chart in e.OldItems)
                {
                    BindingOperations.ClearBinding(chart, Chart.StartDateProperty);
                    BindingOperations.ClearBinding(chart, Chart.EndDateProperty);
                }
            if (e.NewItems != null)
            {
                foreach (Chart chart in e.NewItems)
                {
                    chart.StockChart = this;
                    chart.LeftValueAxis = chart.LeftValueAxis ?? new ValueAxis();
                    chart.RightValueAxis = chart.RightValueAxis ?? new ValueAxis();
                    foreach (Graph graph in chart.Graphs)
                        graph.Chart = chart;
                    chart.SetBinding(Chart.StartDateProperty, new Binding("StartDate") { Source = this, Mode = BindingMode.TwoWay });
                    chart.SetBinding(Chart.EndDateProperty, new Binding("EndDate") { Source = this, Mode = BindingMode.TwoWay });
                }
            }
            SetupChartGrid();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _chartGrid = (Grid)TreeHelper.TemplateFindName("PART_ChartGrid", this);
            _scroller = TreeHelper.TemplateFindName("PART_Scroller", this) as Scroller;
            if (_scroller != null)
                _scroller.StockChart = this;
            SetupChartGrid();
        }

        /// <summary>Lays the visible charts out in rows of their GridHeight.</summary>
        public void SetupChartGrid()
        {
            if (_chartGrid == null)
                return;
            _chartGrid.Children.Clear();
            _chartGrid.RowDefinitions.Clear();
            foreach (Chart chart in Charts.Where(c => c.Visibility == Visibility.Visible))
            {
                Grid.SetRow(chart, _chartGrid.RowDefinitions.Count);
                _chartGrid.RowDefinitions.Add(new RowDefinition { Height = chart.GridHeight });
                _chartGrid.Children.Add(chart);
            }
        }

        /// <summary>The data set's own brush, else one from a fixed palette by its position; never null.</summary>
        public Brush GetDataSetBrush(DataSet dataSet)
        {
            return dataSet.Brush ?? Palette[Math.Max(0, DataSets.IndexOf(dataSet)) % Palette.Length];
        }

        public DataSet GetDataSetByID(string id)
        {
            return DataSets.FirstOrDefault(d => d.ID == id);
        }

        /// <summary>Makes the grouping be worked out again on its next use.</summary>
        public void InvalidateGroupingInterval()
        {
            _groupingInvalid = true;
        }

        /// <summary>Keeps the main data set one that the main selector offers, else the first one.</summary>
        public void SetMainDataSets()
        {
            if (MainDataSet == null || !DataSets.Contains(MainDataSet) || !MainDataSet.IsVisibleInMainDataSetSelector)
                MainDataSet = DataSets.FirstOrDefault(d => d.IsVisibleInMainDataSetSelector) ?? DataSets.FirstOrDefault();
        }

        /// <summary>Deselects data sets the comparison selector no longer offers and rebuilds the comparison graphs.</summary>
        public void SetComparisonDataSets()
        {
            foreach (DataSet dataSet in DataSets.Where(d => !d.IsVisibleInCompareDataSetSelector && d.IsSelectedForComparison).ToList())
                dataSet.IsSelectedForComparison = false;
            ProcessComparisonCharts();
        }

        /// <summary>Has every chart rebuild its comparison graphs on its next measure.</summary>
        public void ProcessComparisonCharts()
        {
            foreach (Chart chart in Charts)
            {
                chart.InvalidateComparisonGraphs();
                chart.InvalidateMeasure();
            }
        }

        /// <summary>
        /// Redraws every chart. When no dates are set yet, they are taken from the main data set
        /// once it has items. Processing the items calls back here, which is then ignored.
        /// </summary>
        public void Refresh()
        {
            if (_refreshing)
                return;
            _refreshing = true;
            try
            {
                if (!DatesAreSet && MainDataSet != null)
                {
                    AggregateDataSet raw = MainDataSet.AggregateData[DataGroupingInterval.Raw];
                    if (raw.Items.Count > 0)
                    {
                        IsDateChangeInProgress = true;
                        StartDate = raw.StartDate;
                        EndDate = raw.EndDate;
                        IsDateChangeInProgress = false;
                    }
                }
                foreach (Chart chart in Charts)
                    chart.Refresh();
                if (_scroller != null && _scroller.Chart != null)
                    _scroller.Chart.Refresh();
            }
            finally
            {
                _refreshing = false;
            }
        }

        /// <summary>
        /// Zooms by a tenth of the visible items (at least one) per wheel notch: in by moving the
        /// start later, out by moving it earlier and, at the first item, the end later.
        /// </summary>
        public void MouseWheelOperations(MouseWheelEventArgs e)
        {
            if (MainDataSet == null || !DatesAreSet)
                return;
            DataGroupingInterval interval = CurrentGroupingInterval;
            List<AggregateDataItem> items = MainDataSet.AggregateData[interval].Items;
            DateTime start = StartDate.GetGroupingDateTime(interval);
            int first = items.FindIndex(f => f.Date >= start);
            int count = VisibleItemCount;
            if (first < 0)
                return;
            int last = Math.Min(items.Count - 1, first + count - 1);
            int step = Math.Max(1, count / 10);
            if (e.Delta > 0)
            {
                first = Math.Max(first, Math.Min(first + step, last - 1));
            }
            else
            {
                first -= step;
                if (first < 0)
                {
                    last = Math.Min(items.Count - 1, last - first);
                    first = 0;
                }
            }
            IsDateChangeInProgress = true;
            StartDate = items[first].Date;
            EndDate = items[last].Date;
            IsDateChangeInProgress = false;
            e.Handled = true;
        }
    }
}
